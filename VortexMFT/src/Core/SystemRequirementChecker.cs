/*
 * Throws UnauthorizedAccessException when the process lacks administrator rights. Otherwise it
 * runs the Windows version check and throws NotSupportedException when that check does not report
 * a recommended OS, so returning normally means both checks passed.
 */
using System;
using VortexMFT.Util;

namespace VortexMFT.Core
{
    public class SystemRequirementChecker
    {
        public void ValidateRequirements()
        {
            bool isPrivileged = VortexMFT.Util.AdminChecker.IsAdmin();
            if (!isPrivileged)
            {
                throw new UnauthorizedAccessException("Administrator rights are required to access the $MFT. Please run as Administrator.");
            }

            VortexMFT.Util.WindowsVersionChecker.CheckWindowsVersion();
            if (!VortexMFT.Util.WindowsVersionChecker.IsRecommendedOS)
            {
                throw new NotSupportedException("This program is designed for Windows 10/11 only. Unsupported OS detected.");
            }

        }
    }
}
