/*
 * One program entry as plain settable properties. GetListProgramInfo returns lists of these, which
 * GetValueByAPI version-checks and then installs or serializes to JSON.
 */
namespace MelriVia.Models
{
    public class ProgramInfo
    {
        public string Name { get; set; }

        public int VersionCheckMethod { get; set; }

        public int SetupFileType { get; set; }

        public string ExtraData { get; set; }

        public string Version { get; set; }

        public string DownloadPath { get; set; }

        public int VerionCheckStatus { get; set; }

        public string FileName { get; set; }

        public string FullSetupPath { get; set; }

        public int InstalledStatus { get; set; }
    }
}
