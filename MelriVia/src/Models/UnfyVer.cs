namespace MelriVia.Models
{
    /// <summary>
    /// Enum using for Unify Manager
    /// </summary>
    public enum UnfyVer
    {
        /// <summary>
        /// The unfy version unknown
        /// </summary>
        unfyVer_Unknown = 0,

        /// <summary>
        /// The unfy version dot net
        /// </summary>
        unfyVer_DotNet = 1,

        /// <summary>
        /// The unfy version ActiveX
        /// </summary>
        unfyVer_ActiveX = 2,

        /// <summary>
        /// The unfy version exe
        /// </summary>
        unfyVer_Exe = 3,

        /// <summary>
        /// Numbers are explicit, so reordering keeps them fixed. They differ from FileType for
        /// similar kinds: Exe is 3 here but 2 there.
        /// </summary>
        unfyVer_msi = 4,

        unfyVer_SBCBoker = 5,

        unfyVer_UnifyManager = 6,

        unfyVer_Fasso = 7,

        unfyVer_Nasca = 8,

        unfyVer_Appx = 9
    }

    /// <summary>
    /// Enum using for version check method
    /// </summary>
    public enum UnfyVerStatus
    {
        /// <summary>
        /// The unfy version status not ok
        /// </summary>
        NotOK = 0,

        /// <summary>
        /// The unfy version status ok
        /// </summary>
        OK = 1
    }
}
