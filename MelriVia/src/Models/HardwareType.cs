/*
 * Selects which serial HardwareSerialHelper reads: disk (Hdd) or machine (Pc).
 */
namespace MelriVia.Models
{
    public enum HardwareType
    {
        Hdd,
        Pc
    }
}
