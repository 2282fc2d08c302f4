/*
 * Two install states; NotInstall is 0 and so is the default.
 */
namespace MelriVia.Models
{
    public enum InstallationStatus
    {
        NotInstall,
        Installed
    }
}
