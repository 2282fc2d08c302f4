using System;
using System.Globalization;
using System.Management;
using log4net;
using MelriVia.Models;

namespace MelriVia.Services
{
    /// <summary>
    /// Reads a hardware serial number through WMI: the first disk's (Hdd) or the BIOS's (Pc).
    /// </summary>
    public class HardwareSerialHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly HardwareType _hardwareType;

        public HardwareSerialHelper(HardwareType hardwareType)
        {
            _hardwareType = hardwareType;
        }

        /// <summary>
        /// Only the first WMI result is read. Having no results, having no SerialNumber, or a WMI
        /// failure all give an empty string.
        /// </summary>
        public string GetSerial()
        {
            var wmiClass = _hardwareType == HardwareType.Hdd ? "Win32_DiskDrive" : "Win32_BIOS";
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM " + wmiClass))
                using (var results = searcher.Get())
                {
                    foreach (var item in results)
                    {
                        return item["SerialNumber"]?.ToString().Trim() ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so a machine without WMI still gets an answer, with empty
                // serials.
                _logger.ErrorFormat(CultureInfo.InvariantCulture, "Serial of {0} can't be read: {1}", wmiClass, ex);
            }

            return string.Empty;
        }
    }
}
