using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
    /// writes them.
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
                File.WriteAllText(M(@"Users\bob\a.txt"), "hello");
                File.WriteAllText(M(@"Users\bob\open.txt"), "no dacl");
                File.WriteAllText(M(@"Users\bob\gone.txt"), "deleted");
                File.WriteAllText(M("rootfile.txt"), "root");
                File.WriteAllText(M(@"Windows\System32\evil.exe"), "MZ");
                File.WriteAllText(M(@"Windows\System32\evil.exe:Zone.Identifier"), "[ZoneTransfer]\r\nZoneId=3\r\n");
                foreach (var rel in new[] { @"Users\bob", @"Users\bob\a.txt", @"Users\bob\gone.txt", "rootfile.txt", @"Windows\System32\evil.exe" })
                    Entries[rel] = long.Parse(Run("stat", "-c", "%i", M(rel)).Trim());
                File.Delete(M(@"Users\bob\gone.txt"));

                // A security descriptor with DACL_PRESENT and no DACL: a null DACL.
                Run("setfattr", "-n", "system.ntfs_acl", "-v", "0x0100048014000000240000000000000000000000" +
                    "01020000000000052000000020020000" + "01020000000000052000000020020000", M(@"Users\bob\open.txt"));
                Run("setfattr", "-n", "system.ntfs_object_id", "-v", "0x" + Convert.ToHexString(V1ObjectId(ObjIdTime, 1)), M(@"Users\bob\a.txt"));
                Run("setfattr", "-n", "system.ntfs_object_id", "-v", "0x" + Convert.ToHexString(V1ObjectId(ObjIdTime, 2)), M("rootfile.txt"));

                // The journal's $J stream, written on a file that becomes $Extend\$UsnJrnl below.
                File.WriteAllText(M("UsnJrnl0"), "");
                File.WriteAllBytes(M("UsnJrnl0:$J"), UsnRecords());
                Entries["UsnJrnl0"] = long.Parse(Run("stat", "-c", "%i", M("UsnJrnl0")).Trim());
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

        /// <summary>Version 2 USN records: a.txt created, gone.txt deleted, both in Users\bob.</summary>
        private byte[] UsnRecords()
        {
            var journal = new byte[16384];
            int offset = 4096;
            long bob = Entries[@"Users\bob"] | (1L << 48);
            offset = UsnRecord(journal, offset, Entries[@"Users\bob\a.txt"] | (1L << 48), bob, 100, "a.txt", 0x00000100 | 0x80000000);
            UsnRecord(journal, offset, Entries[@"Users\bob\gone.txt"] | (1L << 48), bob, 200, "gone.txt", 0x00000200 | 0x80000000);
            return journal;
        }

        private static int UsnRecord(byte[] buffer, int offset, long fileRef, long parentRef, long usn, string name, uint reason)
        {
            byte[] nameBytes = Encoding.Unicode.GetBytes(name);
            int length = (60 + nameBytes.Length + 7) & ~7;
            BitConverter.GetBytes(length).CopyTo(buffer, offset);
            BitConverter.GetBytes((ushort)2).CopyTo(buffer, offset + 4);
            BitConverter.GetBytes(fileRef).CopyTo(buffer, offset + 8);
            BitConverter.GetBytes(parentRef).CopyTo(buffer, offset + 16);
            BitConverter.GetBytes(usn).CopyTo(buffer, offset + 24);
            BitConverter.GetBytes(UsnTime.ToFileTimeUtc()).CopyTo(buffer, offset + 32);
            BitConverter.GetBytes(reason).CopyTo(buffer, offset + 40);
            BitConverter.GetBytes(0x20u).CopyTo(buffer, offset + 52);
            BitConverter.GetBytes((ushort)nameBytes.Length).CopyTo(buffer, offset + 56);
            BitConverter.GetBytes((ushort)60).CopyTo(buffer, offset + 58);
            nameBytes.CopyTo(buffer, offset + 60);
            return offset + length;
        }

        /// <summary>
        /// Renames UsnJrnl0 to $UsnJrnl under $Extend (record 11) in its $FILE_NAME, and writes one
        /// RCRD page into $LogFile: AddIndexEntryRoot on Users\bob adding a.txt.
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

            string info = Run("ntfsinfo", "-i", "2", "-v", ImagePath);
            long logLcn = Convert.ToInt64(Regex.Match(info, @"0x0\s+0x([0-9a-fA-F]+)\s+0x").Groups[1].Value, 16);
            var page = new byte[4096];
            Encoding.ASCII.GetBytes("RCRD").CopyTo(page, 0);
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
            BitConverter.GetBytes((ushort)(client + 48)).CopyTo(page, 40);
            image.Position = logLcn * cluster + 4 * 4096;
            image.Write(page);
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
