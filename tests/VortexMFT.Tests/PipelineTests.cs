/*
 * Runs each artifact kind through the whole pipeline: the shared NtfsImage's drive is read raw,
 * parsed by ExtractionManager, and the resulting MFT, $I30, $Secure, $ObjId, USN journal and
 * $LogFile entries are checked against the fixture's entry numbers and constants. Expected values
 * follow from what the fixture wrote or patched, such as the null-DACL descriptor, the version 1
 * object IDs, the hand-built USN records and the single RCRD page. Some tests go further, through
 * EnrichmentService, a TempDatabase, extension-record moves or extra parses of the same image.
 */
using System;
using System.Linq;
using VortexMFT.Core;
using Xunit;

namespace VortexMFT.Tests
{
    /// <summary>
    /// xUnit builds one NtfsImage for every class in the "image" collection and disposes it after
    /// them, so the mkntfs, mount and patch work runs once.
    /// </summary>
    [CollectionDefinition("image")]
    public class ImageCollection : ICollectionFixture<NtfsImage>
    {
    }

    /// <summary>
    /// Each artifact read from the image through MFTRawReader and ExtractionManager.ParseDriveData.
    /// </summary>
    [Collection("image")]
    public class PipelineTests
    {
        private readonly NtfsImage _image;
        private readonly ExtractedDriveData _data;

        public PipelineTests(NtfsImage image)
        {
            _image = image;
            // xUnit makes a new instance for each test, so every test parses sequentially afresh,
            // and a test that changes _data, as ApplyPathMappings does, leaves the others
            // untouched.
            _data = image.Parse(useMultiThreading: false);
        }

        [Fact]
        public void MftGivesPathsDeletedFilesAndZoneIdentifiers()
        {
            var a = _data.MftEntries.Single(e => e.FileName == "a.txt");
            Assert.Equal(@"X:\Users\bob", a.ParentPath);
            Assert.False(a.IsDeleted);
            // gone.txt was deleted last in the fixture, so its record is not reused and still
            // carries the name.
            Assert.True(_data.MftEntries.Single(e => e.FileName == "gone.txt").IsDeleted);
            Assert.Contains("ZoneId=3", _data.MftEntries.Single(e => e.FileName == "evil.exe").ZoneIdContents);
        }

        [Fact]
        public void I30GivesTheEntriesOfAFolder()
        {
            // Carved slack entries are left out, so only the live listing of Users\bob is
            // compared.
            var names = _data.I30Entries.Where(e => e.ParentEntryNumber == _image.Entries[@"Users\bob"] && !e.IsSlackEntry)
                .Select(e => e.FileName).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "a.txt", "open.txt" }, names);
            // Past the used size of carol's index root, wiped.txt is carved from the slack.
            var carol = _data.I30Entries.Where(e => e.ParentEntryNumber == _image.Entries[@"Users\carol"]).Select(e => (e.FileName, e.IsSlackEntry));
            // The order is checked too: PatchImage cut the used size of carol's index root to end
            // after kept.txt, so wiped.txt lies only in the slack that follows.
            Assert.Equal(new[] { ("kept.txt", false), ("wiped.txt", true) }, carol);

            var system32 = _data.I30Entries.Single(e => e.FileName == "System32" && !e.IsSlackEntry);
            Assert.True(system32.IsDirectory);
            Assert.Equal(@"X:\Windows\System32", system32.FullPath);
            Assert.False(_data.I30Entries.First(e => e.FileName == "a.txt").IsDirectory);
        }

        [Fact]
        public void SecureResolvesTrustTiersAndNullDacls()
        {
            // Offset 0 is the first descriptor in $SDS.
            Assert.Contains(_data.SdhEntries, e => e.SdsOffset == 0);
            Assert.All(_data.SdhEntries, e => Assert.False(string.IsNullOrEmpty(e.TrustTier)));
            // open.txt was given a descriptor whose DACL_PRESENT flag is set while its DACL offset
            // is zero.
            Assert.True(_data.MftEntries.Single(e => e.FileName == "open.txt").HasNullDacl);
            Assert.False(_data.MftEntries.Single(e => e.FileName == "a.txt").HasNullDacl);
        }

        [Fact]
        public void ObjIdGivesMacTimestampAndPath()
        {
            // FullPath on ObjId entries is filled only by this mapping step, and it changes this
            // test's own _data.
            new Services.EnrichmentService().ApplyPathMappings(_data);
            var id = _data.ObjIdEntries.Single(e => e.TargetEntryNumber == _image.Entries[@"Users\bob\a.txt"]);
            Assert.True(id.IsV1Uuid);
            // V1ObjectId put this MAC and ObjIdTime into the UUID, so both must be decoded back
            // exactly.
            Assert.Equal(NtfsImage.Mac, id.ExtractedMacAddress);
            Assert.Equal(NtfsImage.ObjIdTime, id.ExtractedTimestamp);
            Assert.Equal(@"X:\Users\bob\a.txt", id.FullPath);
            Assert.Equal(@"X:\rootfile.txt", _data.ObjIdEntries.Single(e => e.TargetEntryNumber == _image.Entries["rootfile.txt"]).FullPath);
        }

        [Fact]
        public void UsnJournalGivesReasonsAndRebuiltPaths()
        {
            var created = _data.UsnEntries.Single(e => e.Name == "a.txt");
            // The record's reason 0x100 | 0x80000000 yields these two names joined by a bar.
            Assert.Equal("FileCreate|Close", created.UpdateReasons);
            Assert.Equal(@"X:\Users\bob\a.txt", created.FullPath);
            Assert.Equal("X:", created.DriveLetter);
            Assert.Equal(NtfsImage.UsnTime, created.UpdateTimestamp);
            var deleted = _data.UsnEntries.Single(e => e.Name == "gone.txt");
            Assert.True(deleted.IsFileDelete);
            Assert.Equal(@"X:\Users\bob\gone.txt", deleted.FullPath);
            // This record is version 3, with 128-bit references, and its parent reference is entry
            // 5, the root, giving X:\rootfile.txt.
            var extended = _data.UsnEntries.Single(e => e.Name == "rootfile.txt");
            Assert.Equal("DataExtend|Close", extended.UpdateReasons);
            Assert.Equal(@"X:\rootfile.txt", extended.FullPath);
            Assert.Equal(NtfsImage.UsnTime, extended.UpdateTimestamp);

            // The primary action is the USN table's generated column.
            using var db = new TempDatabase();
            db.Handler.InsertUSNEntries(_data.UsnEntries);
            // The USNs 100, 200 and 300 put the rows in the order they were written.
            var stored = db.Handler.GetUsnEntries(0, 10).OrderBy(e => e.UpdateSequenceNumber).Select(e => e.PrimaryAction);
            Assert.Equal(new[] { "FileCreate", "FileDelete", "DataExtend" }, stored);
        }

        [Fact]
        public void LogfileGivesOperationsAndTargetPath()
        {
            // The fixture wrote exactly one client record into one RCRD page.
            var entry = Assert.Single(_data.LogEntries);
            Assert.Equal("AddIndexEntryRoot", entry.RedoOperationName);
            Assert.Equal("DeleteIndexEntryRoot", entry.UndoOperationName);
            Assert.Equal(@"X:\Users\bob", entry.TargetPath);
            // The page holds only the file references of Users\bob and a.txt, not a name, so
            // "a.txt" has to come from the entry number.
            Assert.Equal($"Added: a.txt ({_image.Entries[@"Users\bob\a.txt"]})", entry.ChildContext);
        }

        [Fact]
        public void AttributeListsLeadToTheExtentsInOtherRecords()
        {
            // A descriptor past $SDS's first cluster, which the moved extent holds.
            Assert.Contains(_data.SdhEntries, e => e.SdsOffset >= 4096 && e.TrustTier == "AdminOwned");
            // A fresh read gives a raw MFT that can be changed without touching the data _data
            // came from.
            var drive = _image.ReadDrive();
            _image.MoveIntoExtensionRecords(drive.RawMFTData);
            var moved = new ExtractionManager().ParseDriveData(drive, false, false);
            // The results must match the unsplit parse item by item and in order, so the attribute
            // lists must lead the parser to the extents in records 27 and 28.
            Assert.Equal(_data.ObjIdEntries.Select(e => e.ObjectId), moved.ObjIdEntries.Select(e => e.ObjectId));
            Assert.Equal(_data.SdhEntries.Select(e => e.TrustTier), moved.SdhEntries.Select(e => e.TrustTier));
            Assert.Equal(_data.UsnEntries.Select(e => e.FullPath), moved.UsnEntries.Select(e => e.FullPath));
        }

        [Fact]
        public void ParallelAndSequentialAgreeAndParseOnlyMftLeavesTheRestEmpty()
        {
            var parallel = _image.Parse(useMultiThreading: true);
            Assert.Equal(_data.MftEntries.Count, parallel.MftEntries.Count);
            Assert.Equal(_data.UsnEntries.Count, parallel.UsnEntries.Count);
            Assert.Equal(_data.LogEntries.Count, parallel.LogEntries.Count);
            Assert.Equal(_data.I30Entries.Count, parallel.I30Entries.Count);
            Assert.Equal(_data.SdhEntries.Count, parallel.SdhEntries.Count);
            Assert.Equal(_data.ObjIdEntries.Count, parallel.ObjIdEntries.Count);

            // With parseOnlyMFT the MFT entries stay complete while every other artifact list is
            // empty.
            var onlyMft = _image.Parse(parseOnlyMFT: true);
            Assert.Equal(_data.MftEntries.Count, onlyMft.MftEntries.Count);
            Assert.Empty(onlyMft.UsnEntries);
            Assert.Empty(onlyMft.LogEntries);
            Assert.Empty(onlyMft.I30Entries);
            Assert.Empty(onlyMft.SdhEntries);
            Assert.Empty(onlyMft.ObjIdEntries);
        }
    }
}
