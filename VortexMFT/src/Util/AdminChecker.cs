using System;

namespace VortexMFT.Util
{
    /// <summary>
    /// Tells whether the process runs elevated, which raw volume access needs.
    /// </summary>
    public static class AdminChecker
    {
        /// <summary>
        /// True for an elevated process on Windows (and for root elsewhere).
        /// </summary>
        public static bool IsAdmin()
        {
            return Environment.IsPrivilegedProcess;
        }
    }
}
