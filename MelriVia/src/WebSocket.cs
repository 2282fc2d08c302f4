using Newtonsoft.Json;
using MelriVia.Models;
using MelriVia.Properties;
using MelriVia.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace MelriVia
{
    public class WebSocket : WebSocketBehavior
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public WebSocket()
        {
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // Convert received data
            var revData = JsonConvert.DeserializeObject<ReceiveData>(e.Data);
            if (revData == null)
            {
                _logger.DebugFormat(CultureInfo.InvariantCulture, "revData is null: ", revData);
                return;
            }

            // If method ==>  Must send rc and callback immediately for break 30s timeout.
            var lstMethod = new List<string>() { "CreateUrlShortCut", "CheckUpdateSoftware"
                , "AddTrustSiteLORREVEX", "AddTrustSite", "RunWatchMan", "SetRegStringValue" };
            if (lstMethod.Contains(revData.Method))
            {
                // Send rc and callback immediately for break 30s timeout.
                Send("1");
            }

            // Processing
            string retVal = LorrevexApi.GetValueByAPI(revData);

            // Return value
            if (!lstMethod.Contains(revData.Method))
            {
                Send(retVal);
            }

            _logger.DebugFormat(CultureInfo.InvariantCulture, "Sent value: {0}", retVal);
        }
    }
}
