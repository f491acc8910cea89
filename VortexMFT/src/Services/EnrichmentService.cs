using System.Collections.Generic;
using VortexMFT.Core;
using VortexMFT.Models;

namespace VortexMFT.Services
{
    public class EnrichmentService
    {
        /// <summary>
        /// Fills FullPath on object ID entries from the MFT entries' paths. Object IDs with no
        /// matching entry number keep their current FullPath.
        /// </summary>
        public void ApplyPathMappings(ExtractedDriveData data)
        {
            // A null or empty list on either side leaves the object IDs untouched.
            if (data.ObjIdEntries == null || data.ObjIdEntries.Count == 0 || data.MftEntries == null || data.MftEntries.Count == 0)
                return;

            // Build entry number to full path map
            Dictionary<long, string> entryMap = new Dictionary<long, string>();
            foreach (var entry in data.MftEntries)
            {
                // An empty ParentPath gives the bare file name, with no leading backslash. The root's
                // "X:\" loses its trailing backslash, so the join never doubles it.
                string fullPath = string.IsNullOrEmpty(entry.ParentPath) ? entry.FileName : entry.ParentPath.TrimEnd('\\') + "\\" + entry.FileName;
                // Indexer assignment means a duplicate entry number keeps the last path seen
                // instead of throwing.
                entryMap[entry.EntryNumber] = fullPath;
            }

            foreach (var objId in data.ObjIdEntries)
            {
                if (entryMap.TryGetValue(objId.TargetEntryNumber, out string path))
                {
                    objId.FullPath = path;
                }
            }
        }
    }
}
