/*
 * Holds one drive's state: its letter, environment check flags, and the raw MFT bytes and parsed
 * boot sector that parsing reads later.
 */
using VortexMFT.RawIO;

namespace VortexMFT.Models
{
    public class DriveInfo
    {
        public string DriveLetter { get; set; }
        public bool IsNtfs { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsRecommendedOS { get; set; }
        public bool IsWin10 { get; set; }
        public bool IsWin11 { get; set; }
        public bool IsReqStorageSpace { get; set; }

        public byte[] RawMFTData { get; set; }
        public NTFSBootSector BootSector { get; set; }

        public DriveInfo(string driveLetter)
        {
            DriveLetter = driveLetter;
            // Only the letter and storage flag are set here, so every other flag starts false and
            // both data fields start null.
            IsReqStorageSpace = true;
        }
    }
}
