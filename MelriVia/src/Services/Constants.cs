/*
 * Shared fixed values: two five-character tags whose lengths equal their LEN constants, and
 * absolute system folder paths fixed to drive C.
 */
namespace MelriVia.Services
{
    public static class Constants
    {
        public const int INSTTYPE_LEN = 5;
        public const int VERCHECK_LEN = 5;

        public const string INSTTYPE_TAG = "Sys03";
        public const string VERCHECK_TAG = "Sys02";
        
        public const string PROGRAM_FILES_X86_PATH = @"C:\Program Files (x86)";
        public const string PROGRAM_FILES_PATH = @"C:\Program Files";
        public const string APPDATA_PATH = @"C:\ProgramData";
    }
}
