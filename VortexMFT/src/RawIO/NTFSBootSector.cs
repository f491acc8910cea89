/*
 * Decodes the boot-sector fields needed to find the MFT and derives the cluster size, the MFT's
 * byte offset and the record size from them.
 */
using System;

namespace VortexMFT.RawIO
{
    public class NTFSBootSector
    {
        public ushort BytesPerSector { get; private set; }
        public byte SectorsPerCluster { get; private set; }
        public long TotalSectors { get; private set; }
        public long MftClusterNumber { get; private set; }
        public long Mft2ClusterNumber { get; private set; }
        public int ClustersPerMftRecord { get; private set; }
        public int ClustersPerIndexBuffer { get; private set; }

        /// <summary>
        /// Example: 512 bytes per sector and 8 sectors per cluster give 4096, so MFT cluster 786432
        /// lies at byte 3221225472.
        /// </summary>
        public uint BytesPerCluster => (uint)BytesPerSector * SectorsPerCluster;
        public long MftByteOffset => MftClusterNumber * BytesPerCluster;
        public uint MftRecordSize { get; private set; }

        public static NTFSBootSector Parse(byte[] bootSector)
        {
            if (bootSector == null || bootSector.Length < 512)
                throw new ArgumentException("Boot sector must be at least 512 bytes");

            // Bytes 3 to 10 hold the OEM identifier, which must start with NTFS; a sector under
            // 512 bytes or with another identifier throws.
            string oem = System.Text.Encoding.ASCII.GetString(bootSector, 3, 8);
            if (!oem.StartsWith("NTFS"))
                throw new InvalidOperationException($"Not a valid NTFS boot sector. Signature: {oem}");

            var boot = new NTFSBootSector
            {
                BytesPerSector = BitConverter.ToUInt16(bootSector, 11),
                SectorsPerCluster = bootSector[13],
                TotalSectors = BitConverter.ToInt64(bootSector, 40),
                MftClusterNumber = BitConverter.ToInt64(bootSector, 48),
                Mft2ClusterNumber = BitConverter.ToInt64(bootSector, 56),
                ClustersPerMftRecord = (sbyte)bootSector[64],
                ClustersPerIndexBuffer = (sbyte)bootSector[68]
            };

            // The signed byte at 64 is a cluster count, or a power of two in bytes when it is
            // negative: 0xF6 is -10, giving 1024 bytes, while 1 with 4096-byte clusters gives
            // 4096.
            if (boot.ClustersPerMftRecord < 0)
            {
                boot.MftRecordSize = (uint)(1 << Math.Abs(boot.ClustersPerMftRecord));
            }
            else
            {
                boot.MftRecordSize = (uint)(boot.ClustersPerMftRecord * boot.BytesPerCluster);
            }
            return boot;
        }
    }
}
