using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using VortexMFT.Core;
using VortexMFT.RawIO;

namespace VortexMFT.Tests
{
    /// <summary>
    /// One NTFS image for the pipeline tests, made with mkntfs and filled through the ntfs-3g
    /// mount (as root). It backs drive X: through the kernel32 stand-in's VORTEX_VOLUME_X. The
    /// USN journal and a $LogFile page are bytes the fixture writes itself, since no Linux tool
    /// writes them, and so is the slack of Users\carol's index root.
    /// </summary>
    public sealed class NtfsImage : IDisposable
    {
        public const string Drive = "X:";
        public static readonly DateTime ObjIdTime = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        public static readonly DateTime UsnTime = new DateTime(2024, 5, 2, 8, 30, 0, DateTimeKind.Utc);
        public const string Mac = "00:11:22:33:44:55";

        public string ImagePath { get; } = Path.Combine(Path.GetTempPath(), "vortex-" + Guid.NewGuid().ToString("N") + ".img");
        /// <summary>Entry numbers by path below the root, as the mount reports them.</summary>
        public Dictionary<string, long> Entries { get; } = new Dictionary<string, long>();

        [DllImport("libc", SetLastError = true)]
        private static extern int setenv(string name, string value, int overwrite);

        public NtfsImage()
        {
            string mount = Path.Combine(Path.GetTempPath(), "vortex-mnt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mount);
            using (var f = File.Create(ImagePath)) f.SetLength(64L << 20);
            Run("mkntfs", "-F", "-Q", "-q", ImagePath);
            Run("ntfs-3g", "-o", "streams_interface=windows", ImagePath, mount);
            try
            {
                string M(string rel) => Path.Combine(mount, rel.Replace('\\', '/'));
                Directory.CreateDirectory(M(@"Users\bob"));
                Directory.CreateDirectory(M(@"Windows\System32"));
                Directory.CreateDirectory(M(@"Users\carol"));
                File.WriteAllText(M(@"Users\carol\kept.txt"), "kept");
                File.WriteAllText(M(@"Users\carol\wiped.txt"), "wiped");
                File.WriteAllText(M(@"Users\bob\a.txt"), "hello");
                File.WriteAllText(M(@"Users\bob\open.txt"), "no dacl");
                File.WriteAllText(M(@"Users\bob\gone.txt"), "deleted");
                File.WriteAllText(M("rootfile.txt"), "root");
                File.WriteAllText(M(@"Windows\System32\evil.exe"), "MZ");
                File.WriteAllText(M(@"Windows\System32\evil.exe:Zone.Identifier"), "[ZoneTransfer]\r\nZoneId=3\r\n");
                foreach (var rel in new[] { @"Users\bob", @"Users\carol", @"Users\bob\a.txt", @"Users\bob\gone.txt", "rootfile.txt", @"Windows\System32\evil.exe" })
                    Entries[rel] = long.Parse(Run("stat", "-c", "%i", M(rel)).Trim());

                // A descriptor of over a cluster (owner Administrators, 210 ACEs), so the next one
                // starts past the first cluster of $SDS.
                Run("setfattr", "-n", "system.ntfs_acl", "-v", "0x010004801400000024000000000000003400000001020000000000052000000020020000" +
                    "01020000000000052000000020020000" + "02007010D2000000" + string.Concat(Enumerable.Repeat("00001400FF011F00010100000000000100000000", 210)), M(@"Users\carol"));
                // A security descriptor with DACL_PRESENT and no DACL: a null DACL.
                Run("setfattr", "-n", "system.ntfs_acl", "-v", "0x0100048014000000240000000000000000000000" +
                    "01020000000000052000000020020000" + "01020000000000052000000020020000", M(@"Users\bob\open.txt"));
                Run("setfattr", "-n", "system.ntfs_object_id", "-v", "0x" + Convert.ToHexString(V1ObjectId(ObjIdTime, 1)), M(@"Users\bob\a.txt"));
                Run("setfattr", "-n", "system.ntfs_object_id", "-v", "0x" + Convert.ToHexString(V1ObjectId(ObjIdTime, 2)), M("rootfile.txt"));

                // The journal's $J stream, written on a file that becomes $Extend\$UsnJrnl below.
                File.WriteAllText(M("UsnJrnl0"), "");
                File.WriteAllBytes(M("UsnJrnl0:$J"), UsnRecords());
                Entries["UsnJrnl0"] = long.Parse(Run("stat", "-c", "%i", M("UsnJrnl0")).Trim());
                // Deleted last, so no later file takes its record.
                File.Delete(M(@"Users\bob\gone.txt"));
            }
            finally
            {
                Run("umount", mount);
                Directory.Delete(mount);
            }

            PatchImage();
            setenv("VORTEX_VOLUME_X", ImagePath, 1);
        }

        /// <summary>
        /// The drive as MFTRawReader leaves it, ready for ExtractionManager.ParseDriveData.
        /// </summary>
        public Models.DriveInfo ReadDrive()
        {
            var drive = new Models.DriveInfo(Drive) { IsNtfs = true };
            var drives = new List<Models.DriveInfo> { drive };
            new MFTRawReader(drives).ReadMFTFromDrives(drives);
            return drive;
        }

        public ExtractedDriveData Parse(bool useMultiThreading = true, bool parseOnlyMFT = false)
        {
            return new ExtractionManager().ParseDriveData(ReadDrive(), useMultiThreading, parseOnlyMFT);
        }

        /// <summary>A version 1 UUID in Guid byte order with the given time and MAC 00:11:22:33:44:55.</summary>
        public static byte[] V1ObjectId(DateTime time, byte clockSeq)
        {
            long uuidTime = time.ToFileTimeUtc() + 5748192000000000L;
            var id = new byte[64];
            BitConverter.GetBytes((uint)uuidTime).CopyTo(id, 0);
            BitConverter.GetBytes((ushort)(uuidTime >> 32)).CopyTo(id, 4);
            BitConverter.GetBytes((ushort)(((uuidTime >> 48) & 0x0FFF) | 0x1000)).CopyTo(id, 6);
            id[8] = 0x80;
            id[9] = clockSeq;
            new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 }.CopyTo(id, 10);
            return id;
        }

        /// <summary>
        /// USN records: a.txt created and gone.txt deleted in Users\bob (version 2), then
        /// rootfile.txt extended (version 3).
        /// </summary>
        private byte[] UsnRecords()
        {
            var journal = new byte[16384];
            int offset = 4096;
            long bob = Entries[@"Users\bob"] | (1L << 48);
            offset = UsnRecord(journal, offset, Entries[@"Users\bob\a.txt"] | (1L << 48), bob, 100, "a.txt", 0x00000100 | 0x80000000);
            offset = UsnRecord(journal, offset, Entries[@"Users\bob\gone.txt"] | (1L << 48), bob, 200, "gone.txt", 0x00000200 | 0x80000000);
            UsnRecord(journal, offset, Entries["rootfile.txt"] | (1L << 48), 5L | (5L << 48), 300, "rootfile.txt", 0x00000002 | 0x80000000, version: 3);
            return journal;
        }

        private static int UsnRecord(byte[] buffer, int offset, long fileRef, long parentRef, long usn, string name, uint reason, int version = 2)
        {
            byte[] nameBytes = Encoding.Unicode.GetBytes(name);
            // Version 3 widens both references to 128 bits, which moves the parent by 8 bytes and
            // every later field by 16.
            int wide = version == 3 ? 8 : 0, at = offset + 2 * wide;
            int length = (60 + 2 * wide + nameBytes.Length + 7) & ~7;
            BitConverter.GetBytes(length).CopyTo(buffer, offset);
            BitConverter.GetBytes((ushort)version).CopyTo(buffer, offset + 4);
            BitConverter.GetBytes(fileRef).CopyTo(buffer, offset + 8);
            BitConverter.GetBytes(parentRef).CopyTo(buffer, offset + 16 + wide);
            BitConverter.GetBytes(usn).CopyTo(buffer, at + 24);
            BitConverter.GetBytes(UsnTime.ToFileTimeUtc()).CopyTo(buffer, at + 32);
            BitConverter.GetBytes(reason).CopyTo(buffer, at + 40);
            BitConverter.GetBytes(0x20u).CopyTo(buffer, at + 52);
            BitConverter.GetBytes((ushort)nameBytes.Length).CopyTo(buffer, at + 56);
            BitConverter.GetBytes((ushort)(60 + 2 * wide)).CopyTo(buffer, at + 58);
            nameBytes.CopyTo(buffer, at + 60);
            return offset + length;
        }

        /// <summary>
        /// Renames UsnJrnl0 to $UsnJrnl under $Extend (record 11) in its $FILE_NAME, ends the used
        /// part of Users\carol's index root after kept.txt, leaving wiped.txt in its slack, and
        /// writes one RCRD page into $LogFile: AddIndexEntryRoot on Users\bob adding a.txt.
        /// </summary>
        private void PatchImage()
        {
            using var image = new FileStream(ImagePath, FileMode.Open, FileAccess.ReadWrite);
            var boot = new byte[512];
            image.ReadExactly(boot);
            long cluster = BitConverter.ToUInt16(boot, 11) * boot[13];
            long mft = BitConverter.ToInt64(boot, 48) * cluster;

            var record = new byte[1024];
            image.Position = mft + Entries["UsnJrnl0"] * 1024;
            image.ReadExactly(record);
            int name = IndexOf(record, Encoding.Unicode.GetBytes("UsnJrnl0"));
            Encoding.Unicode.GetBytes("$UsnJrnl").CopyTo(record, name);
            BitConverter.GetBytes(11L | (11L << 48)).CopyTo(record, name - 0x42);
            image.Position = mft + Entries["UsnJrnl0"] * 1024;
            image.Write(record);

            image.Position = mft + Entries[@"Users\carol"] * 1024;
            image.ReadExactly(record);
            var carol = Record(record, 0);
            // kept.txt is the first entry, 16 bytes past the node header, whose used size is at +4.
            int kept = IndexOf(carol, Encoding.Unicode.GetBytes("kept.txt")) - 0x52;
            BitConverter.GetBytes(16 + BitConverter.ToUInt16(carol, kept + 8)).CopyTo(carol, kept - 16 + 4);
            Put(record, 0, carol);
            image.Position = mft + Entries[@"Users\carol"] * 1024;
            image.Write(record);

            string info = Run("ntfsinfo", "-i", "2", "-v", ImagePath);
            long logLcn = Convert.ToInt64(Regex.Match(info, @"0x0\s+0x([0-9a-fA-F]+)\s+0x").Groups[1].Value, 16);
            var page = new byte[4096];
            Encoding.ASCII.GetBytes("RCRD").CopyTo(page, 0);
            // The update sequence array at 0x28: number 1, which ends each of the eight sectors.
            BitConverter.GetBytes((ushort)0x28).CopyTo(page, 4);
            BitConverter.GetBytes((ushort)9).CopyTo(page, 6);
            page[0x28] = 1;
            for (int end = 510; end < 4096; end += 512) page[end] = 1;
            int rec = 64, client = rec + 48;
            BitConverter.GetBytes(0x1000L).CopyTo(page, rec);
            BitConverter.GetBytes(48u).CopyTo(page, rec + 24);
            BitConverter.GetBytes((ushort)1).CopyTo(page, rec + 32);
            BitConverter.GetBytes(7u).CopyTo(page, rec + 36);
            BitConverter.GetBytes((ushort)0x0C).CopyTo(page, client);
            BitConverter.GetBytes((ushort)0x0D).CopyTo(page, client + 2);
            BitConverter.GetBytes((ushort)40).CopyTo(page, client + 4);
            BitConverter.GetBytes((ushort)8).CopyTo(page, client + 6);
            BitConverter.GetBytes(Entries[@"Users\bob"] | (1L << 48)).CopyTo(page, client + 24);
            BitConverter.GetBytes(Entries[@"Users\bob\a.txt"] | (1L << 48)).CopyTo(page, client + 40);
            BitConverter.GetBytes((ushort)(client + 48)).CopyTo(page, 0x18);
            image.Position = logLcn * cluster + 4 * 4096;
            image.Write(page);
        }

        /// <summary>
        /// Moves what a large volume keeps in extension records into them, in a raw MFT: $ObjId
        /// gets an attribute list naming its $O root, and $Secure's $SDS and the journal's $J keep
        /// their first cluster, the rest moving to the free records 27 and 28.
        /// </summary>
        public void MoveIntoExtensionRecords(byte[] mft)
        {
            AddAttributeList(mft, 25, "$O");
            AddAttributeList(mft, 9, "$SDS", 27);
            AddAttributeList(mft, Entries["UsnJrnl0"], "$J", 28);
        }

        /// <summary>Adds a resident attribute list of the attributes with the given name.</summary>
        private static void AddAttributeList(byte[] mft, long n, string name, long splitInto = 0)
        {
            var record = Record(mft, n);
            var list = new List<byte>();
            int first = BitConverter.ToUInt16(record, 0x14);
            for (int at = first; BitConverter.ToUInt32(record, at) != 0xFFFFFFFF; at += BitConverter.ToInt32(record, at + 4))
            {
                uint type = BitConverter.ToUInt32(record, at);
                if (Encoding.Unicode.GetString(record, at + BitConverter.ToUInt16(record, at + 10), 2 * record[at + 9]) != name) continue;
                list.AddRange(ListEntry(type, name, 0, n));
                if (splitInto == 0) continue;

                // The runs are cut after the first cluster. The rest goes to the extension record,
                // whose copy of the attribute starts at VCN 1, has no sizes and counts its runs
                // from cluster 0 again.
                int runs = BitConverter.ToUInt16(record, at + 0x20);
                var clusters = Runs(record, at + runs);
                var extension = Record(mft, splitInto);
                Array.Copy(record, at, extension, 0x38, runs);
                BitConverter.GetBytes(1L).CopyTo(extension, 0x38 + 0x10);
                Array.Clear(extension, 0x38 + 0x28, 24);
                byte[] rest = RunList(clusters.Skip(1).Prepend((clusters[0].Clusters - 1, clusters[0].Lcn + 1)));
                rest.CopyTo(extension, 0x38 + runs);
                int length = (runs + rest.Length + 7) & ~7;
                BitConverter.GetBytes(length).CopyTo(extension, 0x38 + 4);
                BitConverter.GetBytes(0xFFFFFFFF).CopyTo(extension, 0x38 + length);
                BitConverter.GetBytes((ushort)1).CopyTo(extension, 0x16);
                BitConverter.GetBytes(0x38 + length + 8).CopyTo(extension, 0x18);
                BitConverter.GetBytes(n).CopyTo(extension, 0x20);
                Put(mft, splitInto, extension);

                BitConverter.GetBytes(0L).CopyTo(record, at + 0x18);
                Array.Clear(record, at + runs, BitConverter.ToInt32(record, at + 4) - runs);
                RunList(new[] { (1L, clusters[0].Lcn) }).CopyTo(record, at + runs);
                list.AddRange(ListEntry(type, name, 1, splitInto));
            }

            // The list goes after $STANDARD_INFORMATION, in type order.
            var attribute = new byte[(0x18 + list.Count + 7) & ~7];
            BitConverter.GetBytes(0x20u).CopyTo(attribute, 0);
            BitConverter.GetBytes(attribute.Length).CopyTo(attribute, 4);
            BitConverter.GetBytes(list.Count).CopyTo(attribute, 0x10);
            BitConverter.GetBytes((ushort)0x18).CopyTo(attribute, 0x14);
            list.CopyTo(attribute, 0x18);
            int after = first + BitConverter.ToInt32(record, first + 4), used = BitConverter.ToInt32(record, 0x18);
            Array.Copy(record, after, record, after + attribute.Length, used - after);
            attribute.CopyTo(record, after);
            BitConverter.GetBytes(used + attribute.Length).CopyTo(record, 0x18);
            Put(mft, n, record);
        }

        private static byte[] ListEntry(uint type, string name, long vcn, long record)
        {
            var entry = new byte[(0x1A + 2 * name.Length + 7) & ~7];
            BitConverter.GetBytes(type).CopyTo(entry, 0);
            BitConverter.GetBytes((ushort)entry.Length).CopyTo(entry, 4);
            entry[6] = (byte)name.Length;
            entry[7] = 0x1A;
            BitConverter.GetBytes(vcn).CopyTo(entry, 8);
            BitConverter.GetBytes(record).CopyTo(entry, 0x10);
            Encoding.Unicode.GetBytes(name).CopyTo(entry, 0x1A);
            return entry;
        }

        private static List<(long Clusters, long Lcn)> Runs(byte[] data, int offset)
        {
            var runs = new List<(long, long)>();
            for (long lcn = 0; data[offset] != 0; )
            {
                int lengthSize = data[offset] & 0x0F, offsetSize = data[offset] >> 4;
                long delta = Little(data, offset + 1 + lengthSize, offsetSize);
                if (data[offset + lengthSize + offsetSize] >= 0x80) delta -= 1L << (8 * offsetSize);
                lcn += delta;
                runs.Add((Little(data, offset + 1, lengthSize), lcn));
                offset += 1 + lengthSize + offsetSize;
            }
            return runs;
        }

        /// <summary>A run list of two length bytes and three signed cluster-delta bytes a run.</summary>
        private static byte[] RunList(IEnumerable<(long Clusters, long Lcn)> runs)
        {
            var list = new List<byte>();
            long previous = 0;
            foreach (var (clusters, lcn) in runs)
            {
                long delta = lcn - previous;
                previous = lcn;
                list.AddRange(new[] { (byte)0x32, (byte)clusters, (byte)(clusters >> 8), (byte)delta, (byte)(delta >> 8), (byte)(delta >> 16) });
            }
            list.Add(0);
            return list.ToArray();
        }

        private static long Little(byte[] data, int offset, int size)
        {
            long value = 0;
            for (int i = 0; i < size; i++) value |= (long)data[offset + i] << (8 * i);
            return value;
        }

        /// <summary>Record n of a raw MFT with its sector ends put back from the update sequence array.</summary>
        private static byte[] Record(byte[] mft, long n)
        {
            var record = mft.AsSpan((int)n * 1024, 1024).ToArray();
            int usa = BitConverter.ToUInt16(record, 4);
            for (int i = 1; i < BitConverter.ToUInt16(record, 6); i++) Array.Copy(record, usa + 2 * i, record, i * 512 - 2, 2);
            return record;
        }

        /// <summary>Writes record n back, its sector ends saved in the array and replaced by the update sequence number.</summary>
        private static void Put(byte[] mft, long n, byte[] record)
        {
            int usa = BitConverter.ToUInt16(record, 4);
            for (int i = 1; i < BitConverter.ToUInt16(record, 6); i++)
            {
                Array.Copy(record, i * 512 - 2, record, usa + 2 * i, 2);
                Array.Copy(record, usa, record, i * 512 - 2, 2);
            }
            record.CopyTo(mft, n * 1024);
        }

        private static int IndexOf(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= haystack.Length; i++)
            {
                if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
            }
            throw new InvalidOperationException("not found in the record");
        }

        public static string Run(string file, params string[] args)
        {
            var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            string output = p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException($"{file} failed ({p.ExitCode}): {error}");
            return output;
        }

        public void Dispose()
        {
            File.Delete(ImagePath);
        }
    }
}
