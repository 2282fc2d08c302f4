/*
 * Fixed user-facing text. The BalloonTipText values are format strings whose {0} slot is filled
 * with string.Format.
 */
namespace MelriVia.Services
{
    public static class ResourceStrings
    {
        public const string MelriVia_Caption = "LORREVEX Manager";

        public const string BalloonTipText_Downloading = "Downloading {0}";

        public const string BalloonTipText_Installing = "Download success and start installing {0}";
    }
}
