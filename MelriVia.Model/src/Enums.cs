/*
 * Declares the value sets for file types, install state, user categories, version checks, version
 * kinds and system types.
 */
namespace MelriVia.Model
{
    public enum FileType
    {
        Unknown = 0,
        Cab = 1,
        Exe = 2,
        Msi = 3,
        SBCBroker = 4,
        UnifyManager = 5,
        Appx = 6,
    }

    public enum InstallationStatus
    {
        NotInstall = 0,
        Installed = 1,
    }

    public enum UserType
    {
        /// <summary>
        /// Numbering starts at 1, so a default UserType of 0 matches no member.
        /// </summary>
        FirstTimeUser = 1,
        VPNSBC = 2,
        VPN = 3,
        SBC = 4,
    }

    public enum UnfyVerStatus
    {
        NotOK = 0,
        /// <summary>
        /// Takes the next value after NotOK, so OK is 1.
        /// </summary>
        OK,
    }

    public enum UnfyVer
    {
        unfyVer_Unknown = 0,
        unfyVer_DotNet = 1,
        unfyVer_ActiveX = 2,
        unfyVer_Exe = 3,
        unfyVer_msi = 4,
        unfyVer_SBCBoker = 5,
        unfyVer_UnifyManager = 6,
        unfyVer_Fasso = 7,
        unfyVer_Nasca = 8,
        unfyVer_Appx = 9,
    }

    public enum SystemType
    {
        LORREVEX = 0,
        RBS = 1

    }

}
