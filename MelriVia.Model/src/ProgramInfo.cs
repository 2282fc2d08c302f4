/*
 * Describes one installable program: its download and setup details, version-check and uninstall
 * settings, and fields that record check and install results.
 */
using System;

namespace MelriVia.Model
{
    public class ProgramInfo
    {
        public String Name { get; set; }
        public int VersionCheckMethod { get; set; }
        /// <summary>
        /// Held as an int rather than a FileType, so any number is accepted without a range check.
        /// </summary>
        public int SetupFileType { get; set; }
        public String ExtraData { get; set; }
        public String Version { get; set; }
        public String OSVersion { get; set; }
        public String Description { get; set; }
        public String DownloadPath { get; set; }
        public String SetupFileHash { get; set; }
        public String UninstallPreVersion { get; set; }
        public String UninstallMethod { get; set; }
        public String UninstallParam { get; set; }
        public String RebootYn { get; set; }
        public String OpenUrl { get; set; }
        public String HDCType { get; set; }
        public String Param { get; set; }

        /// <summary>
        /// The properties from here on default to null or 0 until assigned, since the constructor
        /// sets nothing.
        /// </summary>
        public int VerionCheckStatus { get; set; }
        public String FileName { get; set; }
        public String FullSetupPath { get; set; }

        public int InstalledStatus { get; set; }

        public ProgramInfo()
        {
        }
    }

    
}
