namespace MelriVia.Models
{
    /// <summary>
    /// Request passed to LorrevexApi.GetValueByAPI. Method selects the case, Params carries
    /// case-specific text that is often '|'-separated, and SystemType is passed through unchanged.
    /// </summary>
    public class ReceiveData
    {
        /// <summary>
        /// Gets or sets the method.
        /// </summary>
        /// <value>
        /// The method.
        /// </value>
        public string Method { get; set; }
        /// <summary>
        /// Gets or sets the params.
        /// </summary>
        /// <value>
        /// The params.
        /// </value>
        public string Params { get; set; }

        /// <summary>
        /// Gets or sets the type of the system.
        /// </summary>
        /// <value>
        /// The type of the system.
        /// </value>
        public string SystemType { get; set; }
    }
}
