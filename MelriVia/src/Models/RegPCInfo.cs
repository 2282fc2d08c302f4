namespace MelriVia.Models
{
    /// <summary>
    /// Store RegPC Info
    /// </summary>
    public class RegPCInfo
    {
        /// <summary>
        /// Set/Get onetime key
        /// </summary>
        public string OneTimeKey { get; set; }
        /// <summary>
        /// Set/Get mac address
        /// </summary>
        public string MacAddress { get; set; }
        /// <summary>
        /// Set/Get hard disk serial number
        /// </summary>
        public string HDDSerialNumber { get; set; }
        /// <summary>
        /// Set/Get pc serial number
        /// </summary>
        public string PCSerialNumber { get; set; }
    }
}
