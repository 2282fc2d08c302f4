/*
 * Exposes a native agent library and a few Windows APIs through P/Invoke, and dispatches named
 * text requests to them. GetValueByAPI switches on ReceiveData.Method, calls the matching native
 * or managed routine, and turns its result into a string. Names it does not list are forwarded to
 * SVPNAPI. Most replies are then wrapped with an AES-encrypted SHA-256 hash keyed by
 * Globals.SecretKey, though some cases return early without the wrap. Globals.GwUrl is state
 * shared between requests: ENPC stores it and CSPHONE reads it. Any exception is logged and yields
 * an empty string.
 */
using System;
using System.Runtime.InteropServices;
using MelriVia.Models;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelriVia.Services;
using MelriVia.Service;
using log4net;
using System.Globalization;
using Newtonsoft.Json;
using System.Linq;

namespace MelriVia.Services
{
    /// <summary>
    /// The class has no mutable fields of its own. Every request shares Globals.GwUrl and
    /// Globals.SecretKey.
    /// </summary>
    public static class LorrevexApi
    {
        /// <summary>
        /// The agent imports load this DLL by name on the first call to any of them. If it cannot
        /// be found, that call throws DllNotFoundException, which GetValueByAPI catches, logs and
        /// turns into an empty reply.
        /// </summary>
        private const string lorrevexAgentDll = "LORREVEXAgent.dll";

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <value>
        /// The logger.
        /// </value>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// INIs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int INI();

        /// <summary>
        /// IEIs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int IEI();
        /// <summary>
        /// IEI2s this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int IEI2();

        /// <summary>
        /// IVEs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int IVE();

        /// <summary>
        /// ENPCs the specified bstr host.
        /// </summary>
        /// <param name="bstrHost">The bstr host.</param>
        /// <param name="bstrID">The bstr identifier.</param>
        /// <param name="bstrPwd">The BSTR PWD.</param>
        /// <param name="dwConType">Type of the dw con.</param>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int ENPC(string bstrHost, string bstrID, string bstrPwd, int dwConType);

        /// <summary>
        /// ISIs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int ISI();


        /// <summary>
        /// IEVs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static IntPtr IEV();

        /// <summary>
        /// EIFs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int EIF();
        /// <summary>
        /// CFPs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int CFP();

        /// <summary>
        /// COSVs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int COSV();

        /// <summary>
        /// CSPHONEs the specified bstr host.
        /// </summary>
        /// <param name="bstrHost">The bstr host.</param>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int CSPHONE(string bstrHost);

        /// <summary>
        /// ESTPs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int ESTP();

        /// <summary>
        /// ISCs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int ISC();
        /// <summary>
        /// ISDs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int ISD();

        /// <summary>
        /// REIFs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int REIF();

        /// <summary>
        /// RESATs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int RESAT();


        /// <summary>
        /// Gets the mars.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static IntPtr get_MARS();


        /// <summary>
        /// Nascas the health check.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static int NascaHealthCheck();

        /// <summary>
        /// UEIs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static IntPtr UEI();


        /// <summary>
        /// PCERTs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        internal extern static string PCERT();

        /// <summary>
        /// Checks the trust site.
        /// </summary>
        /// <param name="strSites">The string sites.</param>
        /// <returns>Type of CheckTrustSite</returns>
        [DllImport(lorrevexAgentDll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal extern static int CheckTrustSite(string strSites);

        /// <summary>
        /// Adds the trust site.
        /// </summary>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static void AddTrustSite();

        /// <summary>
        /// Adds the trust site lorrevex.
        /// </summary>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        internal extern static void AddTrustSiteLORREVEX();

        /// <summary>
        /// GCSs this instance.
        /// </summary>
        /// <returns></returns>
        [DllImport(lorrevexAgentDll, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        internal extern static string GCS();



        /// <summary>
        /// Win32 INI reader: copies the key's value, or def when the key is missing, into retVal,
        /// up to size characters including the terminator, and returns the count copied.
        /// </summary>
        [DllImportAttribute("kernel32")]
        internal static extern Int32 GetPrivateProfileString(String section, String key, String def,
                                                 StringBuilder retVal, Int32 size, String filePath);


        /// <summary>
        /// Parses the INI key as an integer. It is declared uint to match the Win32 UINT return.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileInt")]
        internal static extern uint GetPrivateProfileInt(
        string lpAppName,   // pointer to section name
        string lpKeyName,   // pointer to key name
        int nDefault,       // default value if key name is not found
        string lpFileName   // pointer to initialization filename
        );
        /// <summary>
        /// SetLastError is on, so after a false result Marshal.GetLastWin32Error gives the error
        /// code. The buffer is marshaled as a wide string.
        /// </summary>
        [DllImport("NSDClntIF32.dll", EntryPoint = "IFFunc001", SetLastError = true)]
        internal static extern bool IFFunc001(
          [MarshalAs(UnmanagedType.LPWStr)] StringBuilder hWnd
        );

        /// <summary>
        /// Resolves a ProgID to its CLSID and returns the HRESULT, which is 0 on success.
        /// </summary>
        [DllImport("ole32.dll")]
        internal static extern Int32 CLSIDFromProgID(
            [MarshalAsAttribute(UnmanagedType.LPWStr)] string lpszProgID,
            out Guid pclsid);

        /// <summary>
        /// Converts CLSID text to a Guid and, like the call above, reports failure through the
        /// returned HRESULT.
        /// </summary>
        [DllImport("ole32.dll")]
        internal static extern Int32 CLSIDFromString(
            [MarshalAsAttribute(UnmanagedType.LPWStr)] string lpszProgID,
            out Guid pclsid);

        /// <summary>
        /// PreserveSig = false makes a failing HRESULT throw instead of being returned. The
        /// marshaler copies the returned wide string and frees the native copy with CoTaskMemFree.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        internal static extern String StringFromCLSID(
            [MarshalAsAttribute(UnmanagedType.LPStruct)] Guid rclsid);
        /// <summary>
        /// Gets the value by API.
        /// </summary>
        /// <param name="revData">The received data.</param>
        /// <returns>
        /// Return result of API method
        /// </returns>
        public static string GetValueByAPI(ReceiveData revData)
        {
            string repStr = string.Empty;

            // Everything runs inside this try, including reading a null revData, so no exception
            // escapes to the caller.
            try
            {
                _logger.DebugFormat(CultureInfo.InvariantCulture, "Run method {0} ", revData.Method);
                // Matching is exact and case-sensitive: "ini" or a null Method falls to default
                // and is forwarded to SVPNAPI.
                switch (revData.Method)
                {
                    case "INI":
                        repStr = INI().ToString(CultureInfo.InvariantCulture);
                        // INI, IEI2, ISI and IVE prefix the code with the method name: INI
                        // returning 0 gives "INI|0". The other integer calls return only the
                        // number.
                        repStr = revData.Method + "|" + repStr;
                        break;
                    case "IEI":
                        repStr = IEI().ToString(CultureInfo.InvariantCulture);
                        break;
                    case "IEI2":
                        repStr = IEI2().ToString(CultureInfo.InvariantCulture);
                        repStr = revData.Method + "|" + repStr;
                        break;
                    case "ENPC":
                        // Params must be host|id|password|type. Fewer than four parts throws
                        // IndexOutOfRangeException, and a non-numeric type throws FormatException;
                        // both end in an empty reply.
                        string[] strPara = revData.Params.Split('|');
                        // The host is stored before ENPC runs, so a later CSPHONE uses it even
                        // when this call reports failure.
                        Globals.GwUrl = strPara[0];
                        repStr = ENPC(strPara[0], strPara[1], strPara[2], Convert.ToInt32(strPara[3], CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
                        break;
                    case "ISI":
                        repStr = ISI().ToString(CultureInfo.InvariantCulture);
                        repStr = revData.Method + "|" + repStr;
                        break;
                    case "IEV":
                        // PtrToStringAuto reads a null-terminated string at the pointer. A zero
                        // pointer gives null, so the ToString call throws and the reply is empty.
                        repStr = Marshal.PtrToStringAuto(IEV()).ToString(CultureInfo.InvariantCulture);
                        break;
                    case "IVE":
                        repStr = IVE().ToString(CultureInfo.InvariantCulture);
                        repStr = revData.Method + "|" + repStr;
                        break;
                    case "EIF":
                        repStr = EIF().ToString(CultureInfo.InvariantCulture);
                        break;
                    case "CFP":
                        repStr = CFP().ToString(CultureInfo.InvariantCulture);
                        break;
                    case "COSV":
                        repStr = COSV().ToString(CultureInfo.InvariantCulture);
                        break;
                    case "CSPHONE":
                        // Sends the gateway held in Globals.GwUrl, which ENPC sets.
                        repStr = CSPHONE(Globals.GwUrl).ToString(CultureInfo.InvariantCulture);
                        break;
                    case "ESTP":
                        repStr = ESTP().ToString(CultureInfo.InvariantCulture);
                        break;
                    case "ISC":
                        repStr = ISC().ToString(CultureInfo.InvariantCulture);
                        break;
                    case "ISD":
                        repStr = ISD().ToString(CultureInfo.InvariantCulture);
                        break;
                    case "REIF":
                        repStr = REIF().ToString(CultureInfo.InvariantCulture);
                        break;
                    case "RESAT":
                        repStr = RESAT().ToString(CultureInfo.InvariantCulture);
                        break;
                    case "NascaHealthCheck":
                        repStr = NascaHealthCheck().ToString(CultureInfo.InvariantCulture);
                        break;
                    case "get_MARS":
                        // get_MARS returns a pointer to a VARIANT, turned into a managed object
                        // and then text. That text is Base64 of '|'-separated addresses, as the
                        // decode below assumes.
                        repStr = Marshal.GetObjectForNativeVariant(get_MARS()).ToString();

                        // using ECC to encrypt
                        const int UPPER_LIMIT = 20;
                        // Avoid send duplicate addr.
                        IEnumerable<string> macAddr = Cryptor.Base64Decode(repStr).Split('|').Where(x => !string.IsNullOrEmpty(x)).Distinct();

                        // Caps the list at 20 distinct non-empty addresses in first-seen order.
                        // For example, 25 entries with 3 duplicates and one empty leave 21, so the
                        // first 20 are re-encoded. With 20 or fewer, the original string,
                        // duplicates included, is kept.
                        if (macAddr.Count() > UPPER_LIMIT)
                            repStr = Cryptor.Base64Encode(string.Join("|", macAddr.Take(UPPER_LIMIT)));

                        // ECC-encrypts "Params|addresses". The common hash wrap below is then
                        // applied on top of it.
                        repStr = Cryptor.ECCEncrypt(revData.Params + "|" + repStr);
                        break;
                    case "UEI":
                        // UEI also returns a VARIANT pointer, and the reply is its object's
                        // ToString text.
                        repStr = Marshal.GetObjectForNativeVariant(UEI()).ToString();
                        break;
                    case "CheckTrustSite":
                        // This import marshals ANSI with ThrowOnUnmappableChar. A site string
                        // holding characters outside the ANSI code page throws, and the reply is
                        // empty.
                        repStr = CheckTrustSite(revData.Params).ToString(CultureInfo.InvariantCulture);
                        break;
                    case "AddTrustSite":
                        AddTrustSite();
                        // The plain "1" returns at once and skips the hash wrap, as it does for
                        // AddTrustSite.
                        return "1";
                    case "AddTrustSiteLORREVEX":
                        AddTrustSiteLORREVEX();
                        return "1";
                    case "GetVersionInfo":
                        // Reports the entry assembly's version, not the MelriViaInfo.VERSION
                        // constant.
                        repStr = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                        break;
                    case "GCS":
                        repStr = GCS();
                        break;
                    case "CreateUrlShortCut":
                        // Params needs four '|' parts, passed in order to Globals.CreateShortCut;
                        // any extra parts are ignored.
                        var temp = revData.Params.Split('|');
                        Globals.CreateShortCut(temp[0], temp[1], temp[2], temp[3]);
                        return "1";
                    case "GetListProgramInfo":
                        var programService = new ProgramManager();
                        var listProgramInfo = programService.GetListProgramInfo(revData.Params);
                        // The version check runs only on a non-empty list. A null list serializes
                        // to the text "null".
                        if (listProgramInfo != null && listProgramInfo.Count > 0)
                            programService.CheckVersionAllProgram(listProgramInfo);
                        repStr = JsonConvert.SerializeObject(listProgramInfo);
                        break;
                    case "CheckUpdateSoftware":
                        var programs = new ProgramManager();
                        var programList = programs.GetListProgramInfo(revData.Params);

                        // Version checking runs on the same list before installation. The reply is
                        // a plain "1" even when the list is empty or nothing installs.
                        if (programList != null && programList.Count > 0)
                        {
                            programs.CheckVersionAllProgram(programList);
                            programs.InstallAllProgram(programList);
                        }
                        return "1";
                    case "MakeSecretKey":
                        // The domain is saved before the key is made. The key is returned as is,
                        // skipping the wrap below.
                        Globals.SetDomainToFile(revData.Params);
                        repStr = Globals.MakeSecretKey();
                        return repStr;
                    case "GetRegPCInfo":
                        var macAddress = string.Empty;
                        var hardDriveSerialNo = string.Empty;
                        var pcSerialNo = string.Empty;

                        // The three reads run concurrently on pool threads, and each writes only
                        // its own captured local. WaitAll blocks until all three finish, and an
                        // exception in any of them surfaces as AggregateException in the catch.
                        var task1 = Task.Run(() =>
                        {
                            macAddress = Marshal.GetObjectForNativeVariant(get_MARS()).ToString();

                            // This is the same 20-address cap as get_MARS, but with no ECC step
                            // here, because the whole record is encrypted once below.
                            const int MAX_ADDR_COUNT = 20;
                            // Avoid send duplicate addr.
                            IEnumerable<string> distinctAddr = Cryptor.Base64Decode(macAddress).Split('|').Where(x => !string.IsNullOrEmpty(x)).Distinct();

                            if (distinctAddr.Count() > MAX_ADDR_COUNT)
                                macAddress = Cryptor.Base64Encode(string.Join("|", distinctAddr.Take(MAX_ADDR_COUNT)));
                        });

                        var task2 = Task.Run(() =>
                        {
                            hardDriveSerialNo = new HardwareSerialHelper(HardwareType.Hdd).GetSerial();
                        });

                        var task3 = Task.Run(() =>
                        {
                            pcSerialNo = new HardwareSerialHelper(HardwareType.Pc).GetSerial();
                        });

                        // The order of tasks here has no effect; the call returns only when all
                        // three are done.
                        Task.WaitAll(task1, task3, task2);

                        // The record serializes as JSON keyed by the RegPCInfo property names and
                        // is ECC-encrypted before the common wrap.
                        repStr = Cryptor.ECCEncrypt(JsonConvert.SerializeObject(new RegPCInfo
                        {
                            OneTimeKey = revData.Params,
                            MacAddress = macAddress,
                            HDDSerialNumber = hardDriveSerialNo,
                            PCSerialNumber = pcSerialNo
                        }));
                        break;

                    default:
                        // Fields are copied into the other model's ReceiveData. SVPNAPI's reply is
                        // returned without this method's wrap, and its exceptions are caught here
                        // too.
                        return SVPNAPI.GetValueByAPI(new MelriVia.Model.ReceiveData
                        {
                            Method = revData.Method,
                            Params = revData.Params,
                            SystemType = revData.SystemType
                        });
                }
                // The SHA-256 of the plain reply is AES-256-encrypted with Globals.SecretKey. What
                // is sent is Base64 of Base64(reply) + "|" + that value; for example, "INI|0"
                // becomes Base64 of Base64("INI|0") + "|" + encrypted hash.
                var hashStr = Cryptor.AESEncrypt256(Globals.SHA256Hash(repStr), Globals.SecretKey);
                repStr = Globals.Base64Encode(Globals.Base64Encode(repStr) + "|" + hashStr);
                // Logs the final wrapped token at debug level only.
                _logger.DebugFormat(CultureInfo.InvariantCulture, "token: {0}", repStr);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Drops any partial reply, so every failure reaches the caller as an empty string.
                repStr = string.Empty;
            }

            return repStr;
        }
    }
}
