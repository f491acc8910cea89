/*
 * Loads each NTFS volume's whole MFT into memory as one byte array. The constructor demands
 * administrator rights and marks the drives. ReadMFTFromDrives then handles only NTFS drives:
 * ReadMFTFromDrive reads the boot sector and the MFT's own first record, and takes the run list of
 * that record's non-resident $DATA attribute. ReadMftDataFromRuns copies those clusters in order
 * into drive.RawMFTData. A failure at any step leaves that drive's RawMFTData unset and moves on
 * to the next drive.
 */
using System;
using System.Collections.Generic;
using VortexMFT.Models;
using VortexMFT.Parsers;
using VortexMFT.Util;

namespace VortexMFT.RawIO
{
    public class MFTRawReader
    {
        public MFTRawReader(List<DriveInfo> drives)
        {
            // Throws before any drive is touched when not elevated, because raw volume handles
            // need administrator rights.
            if (!AdminChecker.IsAdmin())
            {
                throw new UnauthorizedAccessException("Program must be started as administrator to access raw $MFT data.");
            }

            foreach (var d in drives)
            {
                d.IsAdmin = true;
            }
        }

        public void ReadMFTFromDrives(List<DriveInfo> drives)
        {
            foreach (var drive in drives)
            {
                if (drive.IsNtfs)
                {
                    ReadMFTFromDrive(drive);
                }
            }
        }

        private void ReadMFTFromDrive(DriveInfo drive)
        {
            RawDiskReader diskReader = null;
            try
            {
                diskReader = new RawDiskReader(drive.DriveLetter);
                if (!diskReader.Open()) return;

                byte[] bootSectorData = diskReader.ReadSectors(0, 1);
                NTFSBootSector boot = NTFSBootSector.Parse(bootSectorData);
                drive.BootSector = boot;

                // The MFT's first record describes the MFT itself; its byte offset and size come
                // from the boot sector.
                byte[] mftFileRecord = diskReader.ReadBytes(boot.MftByteOffset, boot.MftRecordSize);
                long dataSize;
                List<DataRun> dataRuns = ParseMftFileRecord(mftFileRecord, boot, out dataSize);
                if (dataRuns.Count == 0) return;

                // Only whole records are read, e.g. a data size of 262144 bytes at 1024 per record
                // gives 256 records.
                long recordsToRead = dataSize / boot.MftRecordSize;
                drive.RawMFTData = ReadMftDataFromRuns(diskReader, dataRuns, boot, recordsToRead);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                // The volume handle is released on success, on an early return and on an exception
                // alike.
                diskReader?.Dispose();
            }
        }

        /// <summary>
        /// Walks the attributes from the offset at +20 up to the end marker and returns the runs of
        /// the first $DATA attribute (type 0x80) with the non-resident flag set; dataSize comes
        /// from its real-size field at +48, and the run list starts at the offset stored at +32.
        /// </summary>
        private List<DataRun> ParseMftFileRecord(byte[] mftRecord, NTFSBootSector boot, out long dataSize)
        {
            var dataRuns = new List<DataRun>();
            dataSize = 0;
            try
            {
                if (mftRecord[0] != 0x46 || mftRecord[1] != 0x49 || mftRecord[2] != 0x4C || mftRecord[3] != 0x45) return dataRuns;
                ushort firstAttrOffset = BitConverter.ToUInt16(mftRecord, 20);
                int offset = firstAttrOffset;

                while (offset < mftRecord.Length - 4)
                {
                    uint attrType = BitConverter.ToUInt32(mftRecord, offset);
                    if (attrType == 0xFFFFFFFF) break;
                    uint attrLen = BitConverter.ToUInt32(mftRecord, offset + 4);
                    // A zero length would revisit the same attribute forever, and a length past
                    // the buffer would read outside it.
                    if (attrLen == 0 || offset + attrLen > mftRecord.Length) break;

                    if (attrType == 0x80 && mftRecord[offset + 8] != 0)
                    {
                        dataSize = BitConverter.ToInt64(mftRecord, offset + 48);
                        ushort dataRunOffset = BitConverter.ToUInt16(mftRecord, offset + 32);
                        int runOffset = offset + dataRunOffset;
                        dataRuns = ParseDataRuns(mftRecord, runOffset);
                        break;
                    }
                    offset += (int)attrLen;
                }
            }
            catch (Exception) { }
            return dataRuns;
        }

        private List<DataRun> ParseDataRuns(byte[] data, int offset)
        {
            var runs = new List<DataRun>();
            long currentCluster = 0;
            try
            {
                while (offset < data.Length)
                {
                    // Each run starts with a header byte: the low nibble is the byte count of the
                    // cluster count, the high nibble that of a signed offset from the previous
                    // run's start, and a zero header ends the list.
                    byte header = data[offset];
                    if (header == 0x00) break;
                    int lengthBytes = header & 0x0F;
                    int offsetBytes = (header >> 4) & 0x0F;
                    if (lengthBytes == 0 || lengthBytes > 8 || offsetBytes > 8) break;
                    offset++;

                    long runLength = 0;
                    for (int i = 0; i < lengthBytes; i++) runLength |= ((long)data[offset + i]) << (i * 8);
                    offset += lengthBytes;

                    long runOffset = 0;
                    for (int i = 0; i < offsetBytes; i++) runOffset |= ((long)data[offset + i]) << (i * 8);
                    // A set top bit makes the offset negative, filled out to 64 bits: header 0x21
                    // with bytes 10 00 F0 gives 16 clusters at offset 0xF000, which is -4096.
                    if (offsetBytes > 0 && (data[offset + offsetBytes - 1] & 0x80) != 0)
                    {
                        for (int i = offsetBytes; i < 8; i++) runOffset |= ((long)0xFF) << (i * 8);
                    }
                    offset += offsetBytes;

                    // Starts accumulate, so after a first run at cluster 786432 the example above
                    // starts at 782336; a run with no offset bytes keeps the previous start.
                    currentCluster += runOffset;
                    runs.Add(new DataRun { StartCluster = currentCluster, ClusterCount = runLength });
                }
            }
            catch (Exception) { }
            return runs;
        }

        private byte[] ReadMftDataFromRuns(RawDiskReader diskReader, List<DataRun> dataRuns, NTFSBootSector boot, long recordsToRead)
        {
            // The buffer size is fixed by the record count, so the last run is cut to what remains
            // and any bytes the runs don't cover stay zero.
            long totalBytesToRead = recordsToRead * boot.MftRecordSize;
            byte[] mftData = new byte[totalBytesToRead];
            long bytesRead = 0;

            foreach (var run in dataRuns)
            {
                if (bytesRead >= totalBytesToRead) break;
                long bytesInRun = Math.Min(run.ClusterCount * boot.BytesPerCluster, totalBytesToRead - bytesRead);
                long offset = run.StartCluster * boot.BytesPerCluster;

                byte[] runData = diskReader.ReadBytes(offset, (uint)bytesInRun);
                Array.Copy(runData, 0, mftData, bytesRead, runData.Length);
                bytesRead += runData.Length;
            }
            return mftData;
        }

        private class DataRun
        {
            public long StartCluster { get; set; }
            public long ClusterCount { get; set; }
        }
    }
}
