/*
 * Kinds of setup file; Unknown is 0, the default value.
 */
namespace MelriVia.Models
{
    public enum FileType
    {
        Unknown,
        Cab,
        Exe,
        Msi,
        SBCBroker,
        UnifyManager,
        Appx
    }
}
