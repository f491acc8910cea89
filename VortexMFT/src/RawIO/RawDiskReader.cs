/*
 * Reads raw bytes from a mounted volume through CreateFile, SetFilePointerEx and ReadFile. Open
 * must succeed before ReadBytes or ReadSectors, which throw on a missing handle or a failed Win32
 * call, and Dispose closes the handle. The volume is opened unbuffered, so every request is
 * widened to 512-byte boundaries and trimmed back before it is returned.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VortexMFT.RawIO
{
    public class RawDiskReader : IDisposable
    {
        private const uint GENERIC_READ = 0x80000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;
        /// <summary>
        /// Unbuffered access needs sector-aligned offsets and lengths, which ReadBytes supplies by
        /// rounding to 512 bytes.
        /// </summary>
        private const uint FILE_FLAG_NO_BUFFERING = 0x20000000;
        private const uint FILE_FLAG_RANDOM_ACCESS = 0x10000000;

        private SafeFileHandle driveHandle;
        private readonly string driveLetter;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(
            SafeFileHandle hFile,
            byte[] lpBuffer,
            uint nNumberOfBytesToRead,
            out uint lpNumberOfBytesRead,
            IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFilePointerEx(
            SafeFileHandle hFile,
            long liDistanceToMove,
            out long lpNewFilePointer,
            uint dwMoveMethod);

        public RawDiskReader(string driveLetter)
        {
            // Trailing colons are stripped, so "C:" and "C" both open the same volume path.
            this.driveLetter = driveLetter.TrimEnd(':');
        }

        public bool Open()
        {
            try
            {
                string volumePath = @"\\.\" + driveLetter + ":";
                driveHandle = CreateFile(
                    volumePath,
                    GENERIC_READ,
                    FILE_SHARE_READ | FILE_SHARE_WRITE,
                    IntPtr.Zero,
                    OPEN_EXISTING,
                    FILE_FLAG_NO_BUFFERING | FILE_FLAG_RANDOM_ACCESS,
                    IntPtr.Zero);

                // On failure CreateFile returns an invalid handle instead of throwing, so Open
                // reports false and ReadBytes later refuses the handle.
                if (driveHandle.IsInvalid)
                    return false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public byte[] ReadBytes(long offset, uint length)
        {
            if (driveHandle == null || driveHandle.IsInvalid)
                throw new InvalidOperationException("Drive handle is not open");

            // Example: offset 1000 with length 100 rounds down to 512 and up to (488 + 100 + 511)
            // / 512 = 2 sectors, 1024 bytes; the 100 bytes are then copied from position 488.
            long alignedOffset = (offset / 512) * 512;
            uint alignedLength = (((uint)(offset - alignedOffset) + length + 511) / 512) * 512;

            byte[] buffer = new byte[alignedLength];
            // Move method 0 positions from the start of the volume.
            if (!SetFilePointerEx(driveHandle, alignedOffset, out _, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            if (!ReadFile(driveHandle, buffer, alignedLength, out uint bytesRead, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // Unaligned requests are copied out at the requested size, taking at most the bytes
            // actually read past the skipped prefix, and the rest stays zero.
            if (alignedOffset != offset || alignedLength != length)
            {
                int skipBytes = (int)(offset - alignedOffset);
                byte[] result = new byte[length];
                Array.Copy(buffer, skipBytes, result, 0, Math.Min(length, bytesRead - skipBytes));
                return result;
            }

            // An aligned request returns the whole buffer even when ReadFile filled less of it.
            return buffer;
        }

        public byte[] ReadSectors(long startSector, uint sectorCount, uint sectorSize = 512)
        {
            // Sector numbers and counts are multiplied by sectorSize, 512 by default, so sector 0
            // with count 1 reads bytes 0 to 511.
            return ReadBytes(startSector * sectorSize, sectorCount * sectorSize);
        }

        public void Dispose()
        {
            // Nulling the handle makes a second Dispose do nothing.
            if (driveHandle != null && !driveHandle.IsInvalid)
            {
                driveHandle.Close();
                driveHandle.Dispose();
                driveHandle = null;
            }
        }
    }
}
