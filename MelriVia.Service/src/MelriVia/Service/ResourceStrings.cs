/*
 * Returns fixed English UI text; each balloon text is a composite format string whose {0} takes
 * one argument through string.Format.
 */
using System.Resources;

namespace MelriVia.Service
{
    public class ResourceStrings
    {
        public static string MelriVia_Caption()
        {
            return "LORREVEX Manager";
        }

        public static string BalloonTipText_Downloading()
        {
            return "Downloading {0}";
        }

        public static string BalloonTipText_Installing()
        {
            return "Download success and start installing {0}";
        }
    }
}
