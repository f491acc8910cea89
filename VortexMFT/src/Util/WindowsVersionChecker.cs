using System;
using Microsoft.Win32;

namespace VortexMFT.Util
{
    /// <summary>
    /// Detects and stores the Windows version of the current OS
    /// </summary>
    public static class WindowsVersionChecker
    {
        /// <summary>
        /// Gets whether Windows 10 is running
        /// </summary>
        public static bool IsWin10 { get; private set; }

        /// <summary>
        /// Gets whether Windows 11 is running
        /// </summary>
        public static bool IsWin11 { get; private set; }

        /// <summary>
        /// Gets whether the OS is recommended (Win10 or Win11)
        /// </summary>
        public static bool IsRecommendedOS { get; private set; }

        /// <summary>
        /// Performs Windows version check and sets corresponding flags
        /// @sideeffects: Sets IsWin10, IsWin11, IsRecommendedOS properties
        /// </summary>
        public static void CheckWindowsVersion()
        {
            // Any failure leaves all three flags false, so callers see an unrecommended OS rather
            // than an exception.
            try
            {
                int buildNumber = GetBuildNumber();

                // Windows 11: Build 22000+
                if (buildNumber >= 22000)
                {
                    // Each branch sets all three flags, so a repeated call never keeps a value
                    // from an earlier check.
                    IsWin11 = true;
                    IsWin10 = false;
                    IsRecommendedOS = true;
                }
                // Windows 10: Build 10240-21999
                else if (buildNumber >= 10240)
                {
                    IsWin10 = true;
                    IsWin11 = false;
                    IsRecommendedOS = true;
                }
                else
                {
                    // Older than Win10 - unrecommended
                    IsWin10 = false;
                    IsWin11 = false;
                    IsRecommendedOS = false;
                }
            }
            catch (Exception)
            {
                // Fallback: assume not recommended if detection fails
                IsWin10 = false;
                IsWin11 = false;
                IsRecommendedOS = false;
            }
        }

        /// <summary>
        /// Gets the Windows build number from registry or environment
        /// </summary>
        /// <returns>Build number from the registry, otherwise the environment's OS build</returns>
        private static int GetBuildNumber()
        {
            // Registry errors are swallowed so the environment value is the fallback. Without a
            // compatibility manifest, .NET Framework can report a lower build there, for example
            // 9200, which would count as unrecommended.
            try
            {
                // Primary method: Read CurrentBuild from registry
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        object buildValue = key.GetValue("CurrentBuild");
                        // CurrentBuild is stored as text. A missing or non-numeric value falls
                        // through to the environment build.
                        if (buildValue != null && int.TryParse(buildValue.ToString(), out int build))
                        {
                            return build;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Fallback: Use Environment.OSVersion.Version.Build
            return Environment.OSVersion.Version.Build;
        }
    }
}
