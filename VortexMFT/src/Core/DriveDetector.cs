/*
 * Lists the machine's fixed drives, tagging each as NTFS or not, and checks that the drive holding
 * the application has enough free space for a size scaled to the total capacity of all ready fixed
 * NTFS drives. DetectNtfsDrives builds the model list through a Win32 volume query.
 * ValidateStorageRequirements enumerates the drives again on its own and uses that list only to
 * flag the application drive before throwing when space is short.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VortexMFT.Models;
using VortexMFT.Util;

namespace VortexMFT.Core
{
    public class DriveDetector
    {
        /// <summary>
        /// Win32 volume query; it returns false on failure, and on success the file-system name
        /// buffer holds the volume's file system name.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            System.Text.StringBuilder volumeNameBuffer,
            int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            System.Text.StringBuilder fileSystemNameBuffer,
            int fileSystemNameSize);
        /// <summary>
        /// Every fixed drive is added, NTFS or not, so callers must check IsNtfs; a root name such
        /// as "C:\" is cut to "C:".
        /// </summary>
        public List<Models.DriveInfo> DetectNtfsDrives()
        {
            var drives = new List<Models.DriveInfo>();
            var allDrives = System.IO.DriveInfo.GetDrives();

            foreach (var d in allDrives)
            {
                if (d.DriveType == DriveType.Fixed)
                {
                    var model = new Models.DriveInfo(d.Name.Substring(0, 2));
                    model.IsNtfs = IsNtfsVolume(d.Name);
                    drives.Add(model);
                }
            }

            return drives;
        }

        /// <summary>
        /// Returns true only when the query succeeds and the file system name equals NTFS, ignoring
        /// case; a failed call or an exception gives false. Each buffer's capacity is passed as the
        /// size the call may fill.
        /// </summary>
        private bool IsNtfsVolume(string drivePath)
        {
            try
            {
                var volumeNameBuffer = new System.Text.StringBuilder(261);
                var fileSystemNameBuffer = new System.Text.StringBuilder(261);
                uint serialNumber, maxComponentLength, fileSystemFlags;
                if (GetVolumeInformation(drivePath, volumeNameBuffer, volumeNameBuffer.Capacity, out serialNumber, out maxComponentLength, out fileSystemFlags,
                    fileSystemNameBuffer, fileSystemNameBuffer.Capacity))
                {
                    return fileSystemNameBuffer.ToString().Equals("NTFS", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
            return false;
        }




        public void ValidateStorageRequirements(List<Models.DriveInfo> detectedDrives)
        {
            string appDriveLetter = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory).Substring(0, 1).ToUpper();
            long totalNtfsBytes = 0;
            System.IO.DriveInfo targetDrive = null;

            foreach (var d in System.IO.DriveInfo.GetDrives())
            {
                // IsReady is tested first so DriveFormat and TotalSize are read only on ready
                // drives; a not-ready application drive leaves targetDrive null and ends in
                // DriveNotFoundException.
                if (d.IsReady && d.DriveType == DriveType.Fixed)
                {
                    if (d.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                        totalNtfsBytes += d.TotalSize;

                    if (d.Name.StartsWith(appDriveLetter, StringComparison.OrdinalIgnoreCase))
                        targetDrive = d;
                }
            }

            if (targetDrive == null)
                throw new DriveNotFoundException($"Could not locate the application drive ({appDriveLetter}:\\).");

            double totalNtfsGB = totalNtfsBytes / (1024.0 * 1024.0 * 1024.0);
            // Example: 2000 GB of NTFS capacity gives requiredGB = 2000 / 1000 × 500 = 1000, so
            // requiredBytes = 1000 × 1,048,576 + 1,073,741,824 = 2,122,317,824.
            double requiredGB = (totalNtfsGB / 1000.0) * 500.0;
            long requiredBytes = (long)(requiredGB * 1024.0 * 1024.0) + (1073741824L); // Plus 1GB Safety Buffer

            long availableBytes = targetDrive.AvailableFreeSpace;

            if (availableBytes < requiredBytes)
            {
                // The model whose letter starts with the application drive letter gets
                // IsReqStorageSpace false; a null list is tolerated, and the exception is thrown
                // either way.
                var drive = detectedDrives?.Find(d => d.DriveLetter.StartsWith(appDriveLetter));
                if (drive != null) drive.IsReqStorageSpace = false;

                throw new IOException($"Insufficient storage space on {appDriveLetter}:\\. Requires {requiredBytes / (1024.0 * 1024 * 1024):N2} GB, but only {availableBytes / (1024.0 * 1024 * 1024):N2} GB is available.");
            }
        }
    }
}
