/*
 * Two system types: LORREVEX is 0 and RBS is 1.
 */
namespace MelriVia.Models
{
    public enum SystemType
    {
        LORREVEX,
        RBS
    }
}
