/*
 * Holds fixed identification values: a list of product codes and a version string.
 */
using System;

namespace MelriVia.Model
{
    public class MelriViaInfo
    {
        /// <summary>
        /// Four product codes in braced GUID form, held in one static array shared by every caller.
        /// </summary>
        public static string[] PRODUCT_CODES =  { "{6AC100BD-59EC-48CB-9A66-A68AD6302A22}",
                                                  "{1532CCDD-65D2-4228-ADE2-6F77E5E1D091}",
                                                  "{7994530C-999D-4699-80EE-E062248718BF}",
                                                  "{6846DA1B-BFE5-4ED7-BB00-9A3757636017}"};

        public const String VERSION = "2.0.0.27";

        public MelriViaInfo()
        {
        }


    }
}
