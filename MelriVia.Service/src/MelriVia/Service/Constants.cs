/*
 * Shared constants: Sys0-prefixed codes grouped by family (install type, version check, OS
 * version, user type, uninstall method), fixed Windows folder paths, and registry key paths for
 * Citrix desktop viewer entries and Internet Settings security zones.
 */
namespace MelriVia.Service
{
    public static class Constants
    {
        /// <summary>
        /// Both lengths match the five-character tags below; for example "Sys03".Length is 5, as is
        /// the "Sys04" prefix of every OS version code.
        /// </summary>
        public const int INSTTYPE_LEN = 5;
        public const int VERCHECK_LEN = 5;
        public const string INSTTYPE_TAG = "Sys03";
        public const string VERCHECK_TAG = "Sys02";
        /// <summary>
        /// The folder paths are fixed to drive C rather than read from the environment.
        /// </summary>
        public const string PROGRAM_FILES_X86_PATH = "C:\\Program Files (x86)";
        public const string PROGRAM_FILES_PATH = "C:\\Program Files";
        public const string APPDATA_PATH = "C:\\ProgramData";
        public const string USERTYPE_BEGIN = "Sys05001";
        public const string USERTYPE_ALL = "Sys05002";
        public const string USERTYPE_VPN = "Sys05003";
        public const string USERTYPE_SBC = "Sys05004";
        /// <summary>
        /// OS version codes run Sys04001 to Sys04008 and then continue at Sys04011, skipping 009
        /// and 010.
        /// </summary>
        public const string OSVER_ALL = "Sys04001";
        public const string OSVER_98NT = "Sys04002";
        public const string OSVER_XP = "Sys04003";
        public const string OSVER_VISTA = "Sys04004";
        public const string OSVER_WIN7 = "Sys04005";
        public const string OSVER_WIN7_64 = "Sys04006";
        public const string OSVER_WIN8 = "Sys04007";
        public const string OSVER_WIN8_64 = "Sys04008";
        public const string OSVER_WIN10 = "Sys04011";
        public const string OSVER_WIN10_64 = "Sys04012";
        public const string OSVER_WIN10_ARM = "Sys04013";
        public const string UNINSTALL_SYSTEM = "Sys07002";
        public const string UNINSTALL_CMD = "Sys07003";
        public const string UNINSTALL_SYSTEM2 = "Sys07004";
        public const string UNINSTALL_SETUP = "Sys07005";
        public const string UNINSTALL_CITRIX = "Sys07006";

        /// <summary>
        /// These key paths have no hive; whichever code opens them chooses the root key.
        /// </summary>
        public const string REG_PATH_SECSBC03 = @"Software\Citrix\XenDesktop\DesktopViewer\DT-SECSBC03";
        public const string REG_PATH_SECSBC12 = @"Software\Citrix\XenDesktop\DesktopViewer\DT-SECSBC12";
        public const string REG_PATH_SECTEST = @"Software\Citrix\XenDesktop\DesktopViewer\DT-SECTEST";
        /// <summary>
        /// Windows numbers Internet Settings zones so that 2 is Trusted sites and 3 is Internet.
        /// </summary>
        public const string REG_PATH_ZONES2 = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\2";
        public const string REG_PATH_ZONES3 = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3";
    }
}
