/*
 * Label/value rows for details views. The extended row builds a VirusTotal file link only for an
 * "MD5 Hash" row with a real value.
 */
namespace Vortex.UI.Helpers
{
    public class DetailInfo
    {
        public string Info { get; set; }
        public string Value { get; set; }
    }

    public class DetailInfoExtended : DetailInfo
    {
        public bool IsVirusTotalVisible => Info == "MD5 Hash" && !string.IsNullOrEmpty(Value) && Value != "N/A";
        public string VirusTotalUrl => IsVirusTotalVisible ? $"https://www.virustotal.com/gui/file/{Value}" : string.Empty;
    }
}
