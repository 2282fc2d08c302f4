namespace MelriVia.Models
{
    /// <summary>
    /// this is access MelriVia module
    /// </summary>
    public static class MelriViaInfo
    {
        /// <summary>
        /// new version is overrided older version
        /// </summary>
        public const string VERSION = "2.0.0.29";

        /// <summary>
        /// Product codes in braced GUID form. Callers receive this shared array instance, not a
        /// copy of it.
        /// </summary>
        public static readonly string[] PRODUCT_CODES =
        {
            "{6AC100BD-59EC-48CB-9A66-A68AD6302A22}",
            "{1532CCDD-65D2-4228-ADE2-6F77E5E1D091}",
            "{7994530C-999D-4699-80EE-E062248718BF}",
            "{6846DA1B-BFE5-4ED7-BB00-9A3757636017}",
            "{16263123-3C89-4456-AE14-91348276C939}"
        };
    }
}
