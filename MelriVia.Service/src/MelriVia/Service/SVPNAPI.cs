/*
 * Dispatches named requests to entry points of the native LORREVEXAgent.dll or to Globals and
 * ProgramManager helpers, then wraps the result in a token. GetValueByAPI picks the action from
 * ReceiveData.Method and splits pipe-delimited arguments out of Params. Results that reach the end
 * of the switch are hashed with SHA-256, the hash is AES-encrypted with Globals.SecretKey, and the
 * value and cipher are Base64-encoded together; cases that return early skip this step.
 * Globals.GwUrl is shared state: ENPC and ENPC_WOS set it and CSPHONE reads it, so a connect call
 * has to come before CSPHONE.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using Newtonsoft.Json;
using MelriVia.Model;

namespace MelriVia.Service
{
    public static class SVPNAPI
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Every agent import names this DLL, which is resolved on first call. A missing DLL throws
        /// DllNotFoundException, which GetValueByAPI's catch turns into an empty result.
        /// </summary>
        private const string lorrevexAgentDll = "LORREVEXAgent.dll";

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int INI();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int IEI();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int IEI2();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int IVE();

        /// <summary>
        /// With no CharSet set, the string arguments use default DllImport marshaling, which is
        /// ANSI.
        /// </summary>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ENPC(string bstrHost, string bstrID, string bstrPwd, int dwConType);

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ISI();

        /// <summary>
        /// Returns a native string pointer, which GetValueByAPI converts with PtrToStringAuto; on
        /// Windows that reads it as Unicode.
        /// </summary>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr IEV();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int EIF();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int CFP();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int COSV();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int CSPHONE(string bstrHost);

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ESTP();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ISC();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ISD();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int REIF();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int RESAT();

        /// <summary>
        /// Returns a pointer to a native VARIANT, which GetValueByAPI converts with
        /// GetObjectForNativeVariant.
        /// </summary>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr get_MARS();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int NascaHealthCheck();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr UEI();

        /// <summary>
        /// For a BStr return, the marshaler copies the native string into a managed string and
        /// frees the BSTR.
        /// </summary>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        internal static extern string PCERT();

        /// <summary>
        /// BestFitMapping is off and ThrowOnUnmappableChar is on, so a character with no ANSI
        /// equivalent throws instead of being silently replaced. The catch in GetValueByAPI then
        /// returns an empty string.
        /// </summary>
        [DllImport(lorrevexAgentDll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern int CheckTrustSite(string strSites);

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern void AddTrustSite();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern void AddTrustSiteLORREVEX();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        internal static extern string GCS();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ISC_WOS();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int EIF_WOS();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int REIF_WOS();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ENPC_WOS(string strURI, string strID, string strPwd);

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int RESAT_WOS();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ESTP_WOS();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int SEP_ARM();

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int MPFL_ARM(string strURI, string strGW);

        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal static extern void DoAfterCitrixInstall();

        /// <summary>
        /// GetPrivateProfileString writes at most size-1 characters plus a terminator into retVal,
        /// so retVal's capacity must be at least size.
        /// </summary>
        [DllImport("kernel32")]
        internal static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32.dll")]
        internal static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        [DllImport("NSDClntIF32.dll", SetLastError = true)]
        internal static extern bool IFFunc001([MarshalAs(UnmanagedType.LPWStr)] StringBuilder hWnd);

        /// <summary>
        /// Both CLSID helpers return an HRESULT, where 0 means success; pclsid is meaningful only
        /// then.
        /// </summary>
        [DllImport("ole32.dll")]
        internal static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);

        [DllImport("ole32.dll")]
        internal static extern int CLSIDFromString([MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);

        /// <summary>
        /// PreserveSig=false turns a failing HRESULT into an exception and returns the output
        /// string as the method result.
        /// </summary>
        [DllImport("ole32.dll", ExactSpelling = true, PreserveSig = false, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        internal static extern string StringFromCLSID([MarshalAs(UnmanagedType.LPStruct)] Guid rclsid);

        /// <summary>
        /// Call LORREVEXAgentAPI with parameter come from Browsen
        /// </summary>
        /// <param name="revData">Parameter from Callbackhander : { "Method": "Method name of LORREVEXAgentAPI", "SystemType": "Value of Cookie get from browsen", "Params": "Datail parameter of a method" } </param>
        /// <returns>string value from LORREVEXAgentAPI</returns>
        public static string GetValueByAPI(ReceiveData revData)
        {
            // If Method matches no case, this stays empty, and the caller still receives a token
            // built from the empty string.
            string value = string.Empty;
            try
            {
                _logger.InfoFormat(CultureInfo.InvariantCulture, "Run method {0} ", revData.Method);
                switch (revData.Method)
                {
                    // Some cases prefix the result with the method name: INI returning 1 yields
                    // "INI|1", while IEI returning 1 yields just "1".
                    case "INI":
                        value = INI().ToString(CultureInfo.InvariantCulture);
                        value = revData.Method + "|" + value;
                        break;

                    case "IEI":
                        value = IEI().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "IEI2":
                        value = IEI2().ToString(CultureInfo.InvariantCulture);
                        value = revData.Method + "|" + value;
                        break;

                    case "IVE":
                        value = IVE().ToString(CultureInfo.InvariantCulture);
                        value = revData.Method + "|" + value;
                        break;

                    case "ENPC":
                        // Params needs four pipe fields, host|id|pwd|type, for example "h|u|p|1".
                        // Too few fields throws IndexOutOfRangeException and a non-numeric type
                        // throws FormatException; both end in the catch. GwUrl is assigned before
                        // the native call, so it keeps the new host even if ENPC fails.
                        string[] enpcParams = revData.Params.Split('|');
                        Globals.GwUrl = enpcParams[0];
                        value = ENPC(enpcParams[0], enpcParams[1], enpcParams[2], Convert.ToInt32(enpcParams[3], CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
                        break;

                    case "ISI":
                        value = ISI().ToString(CultureInfo.InvariantCulture);
                        value = revData.Method + "|" + value;
                        break;

                    case "IEV":
                        // For a zero pointer PtrToStringAuto returns null, so the following
                        // ToString throws and the catch returns empty.
                        value = Marshal.PtrToStringAuto(IEV()).ToString(CultureInfo.InvariantCulture);
                        break;

                    case "EIF":
                        value = EIF().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "CFP":
                        value = CFP().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "COSV":
                        value = COSV().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "CSPHONE":
                        // Passes the host stored by the most recent ENPC or ENPC_WOS call.
                        value = CSPHONE(Globals.GwUrl).ToString(CultureInfo.InvariantCulture);
                        break;

                    case "ESTP":
                        value = ESTP().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "ISC":
                        value = ISC().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "ISD":
                        value = ISD().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "REIF":
                        value = REIF().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "RESAT":
                        value = RESAT().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "get_MARS":
                        // The VARIANT is expected to hold a Base64 string of pipe-separated
                        // entries.
                        value = Marshal.GetObjectForNativeVariant(get_MARS()).ToString();
                        var takeTop = 20;
                        // Decoding drops empty entries and duplicates and keeps first-seen order,
                        // so "a||b|a" gives a, b. The value is re-encoded only when more than 20
                        // entries remain, keeping the first 20. With 20 or fewer, value keeps the
                        // original encoding, duplicates and all.
                        var marsDistinct = Cryptor.Base64Decode(value).Split('|').Where(x => !string.IsNullOrEmpty(x)).Distinct();
                        if (marsDistinct.Count() > takeTop)
                        {
                            value = Cryptor.Base64Encode(string.Join("|", marsDistinct.Take(takeTop)));
                        }
                        // Params is prepended with a '|' before ECC encryption, and the cipher
                        // text is then wrapped again by the token step below.
                        value = Cryptor.ECCEncrypt(revData.Params + "|" + value);
                        break;

                    case "NascaHealthCheck":
                        value = NascaHealthCheck().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "UEI":
                        value = Marshal.GetObjectForNativeVariant(UEI()).ToString();
                        break;

                    case "CreateUrlShortCut":
                        // The four pipe fields are passed to CreateShortCut in order. Returning
                        // "1" here skips the token step.
                        var listParam = revData.Params.Split('|');
                        Globals.CreateShortCut(listParam[0], listParam[1], listParam[2], listParam[3]);
                        return "1";

                    case "GetListProgramInfo":
                        // The patch URL is built from SystemType and Params. Versions are checked
                        // only for a non-empty list, and a null list serializes to the string
                        // "null".
                        var urlPath = Globals.GetPatchUrl(revData.SystemType, revData.Params);
                        var pManager = new ProgramManager();
                        var listSoftwaresFromServer = pManager.GetListProgramInfo(urlPath);
                        if (listSoftwaresFromServer != null && listSoftwaresFromServer.Count > 0)
                        {
                            pManager.CheckVersionAllProgram(listSoftwaresFromServer);
                        }

                        value = JsonConvert.SerializeObject(listSoftwaresFromServer);
                        break;

                    case "CheckUpdateSoftware":
                        var pManager2 = new ProgramManager();
                        // Fetches the same list as GetListProgramInfo, but installs after the
                        // version check. It returns an unwrapped "1" whatever the install outcome.
                        var urlPath2 = Globals.GetPatchUrl(revData.SystemType, revData.Params);
                        var listSoftwaresFromServer2 = pManager2.GetListProgramInfo(urlPath2);
                        if (listSoftwaresFromServer2 != null && listSoftwaresFromServer2.Count > 0)
                        {
                            pManager2.CheckVersionAllProgram(listSoftwaresFromServer2);
                            pManager2.InstallAllProgram(listSoftwaresFromServer2);
                        }

                        return "1";

                    case "MakeSecretKey":
                        // The domain is written before the key is generated, and the key is
                        // returned directly, without the token step.
                        Globals.SetDomainToFile(revData.Params);
                        value = Globals.MakeSecretKey();
                        return value;

                    case "CheckTrustSite":
                        value = CheckTrustSite(revData.Params).ToString(CultureInfo.InvariantCulture);
                        break;

                    case "AddTrustSiteLORREVEX":
                        // The trust-site calls return void, so "1" only means the call returned
                        // without throwing.
                        AddTrustSiteLORREVEX();
                        return "1";

                    case "AddTrustSite":
                        AddTrustSite();
                        return "1";

                    case "GCS":
                        value = GCS();
                        break;

                    case "ISC_WOS":
                        value = ISC_WOS().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "EIF_WOS":
                        value = EIF_WOS().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "REIF_WOS":
                        value = REIF_WOS().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "ENPC_WOS":
                        // Needs three fields, URI|id|pwd. Like ENPC, it records the gateway in
                        // GwUrl before the native call.
                        string[] enpcWosParams = revData.Params.Split('|');
                        Globals.GwUrl = enpcWosParams[0];
                        value = ENPC_WOS(enpcWosParams[0], enpcWosParams[1], enpcWosParams[2]).ToString(CultureInfo.InvariantCulture);
                        break;

                    case "RESAT_WOS":
                        value = RESAT_WOS().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "ESTP_WOS":
                        value = ESTP_WOS().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "SEP_ARM":
                        value = SEP_ARM().ToString(CultureInfo.InvariantCulture);
                        break;

                    case "MPFL_ARM":
                        // Needs two fields, URI|gateway; unlike the connect calls, it does not
                        // touch GwUrl.
                        string[] paramList = revData.Params.Split('|');
                        value = MPFL_ARM(paramList[0], paramList[1]).ToString(CultureInfo.InvariantCulture);
                        break;

                    case "ProcessCheck":
                        // The boolean becomes "1" or "0" before wrapping.
                        var isSuccess = Globals.ProcessCheck(revData.Params);
                        value = isSuccess ? "1" : "0";
                        break;

                    case "RunWatchMan":
                        // The registry and watcher actions return "1" early, unwrapped.
                        var pManage = new ProgramManager();
                        pManage.RunWatchMan();
                        return "1";

                    case "SetRegStringValue":
                        var pManage2 = new ProgramManager();
                        pManage2.SetRegStringValue();
                        return "1";

                    case "GetVersionInfo":

                        value = Assembly.GetEntryAssembly().GetName().Version.ToString();

                        break;
                }

                // The token is Base64(Base64(value) + "|" + AES(SHA256(value))). Inner-encoding
                // value keeps any '|' inside it from clashing with the separator, so value can be
                // split back out and compared with the decrypted hash. Encryption uses whatever
                // Globals.SecretKey holds at this moment.
                var hashedValue = Globals.SHA256Hash(value);
                var encryptAES = Cryptor.AESEncrypt256(hashedValue, Globals.SecretKey);
                value = Globals.Base64Encode(Globals.Base64Encode(value) + "|" + encryptAES);
                _logger.DebugFormat(CultureInfo.InvariantCulture, "token: {0}", value);
            }
            catch (Exception ex)
            {
                // Every failure, whether native, parsing or encryption, is logged and reported the
                // same way, as an empty string.
                _logger.Error(ex);
                value = string.Empty;
            }

            return value;
        }
    }
}
