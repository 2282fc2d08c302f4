/*
 * Loads a PKCS#12 certificate from the folder of the executing assembly and installs it into, or
 * removes it from, the trusted root stores of both the local machine and the current user. GetCert
 * gets a password from GetCertificatePw and tries GetCertFromFile, falling back to
 * GetCertFromRawData when that returns null. Both loaders walk the X509KeyStorageFlags values and
 * stop at the first load whose certificate has a private key. AddCert and RemoveCert call their
 * per-store helper for LocalMachine and then CurrentUser, and sum the 0 or 1 results to choose
 * their log message. Exceptions are caught and logged to log4net and Globals.WriteSetupLog, so
 * callers get null or 0 instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using log4net;

namespace MelriVia.Services
{
    public static class CertHelper
    {
        /// <summary>
        /// Logger keyed on the declaring type, resolved through reflection when the class is first
        /// used.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static X509Certificate2 GetCert(bool writeSetupLog = false)
        {
            X509Certificate2 cert = null;
            string result;
            MethodBase method = MethodBase.GetCurrentMethod();
            // Gives a prefix such as "CertHelper.GetCert" for setup log lines; the same pattern is
            // repeated in each method.
            string methodName = method.ReflectedType.Name + "." + method.Name;
            try
            {
                // Joined with a backslash rather than Path.Combine, so the file is expected beside
                // the assembly under a Windows-style path.
                string certPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\melrivia.pfx";
                SecureString pw = GetCertificatePw();
                // A null password means GetCertificatePw has already logged its failure, so no
                // file access is attempted and null is returned.
                if (pw == null)
                {
                    return cert;
                }
                // GetCertFromFile returns null when its first load attempt throws; only then is
                // the raw-bytes import tried with the same read-only password.
                cert = GetCertFromFile(certPath, pw) ?? GetCertFromRawData(certPath, pw);
                result = ((cert != null) ? "Get certificate is successfull." : "Certificate not found.");
                _log.Debug(result);
                // Only this method makes setup logging optional; the loaders it calls write to the
                // setup log unconditionally.
                if (writeSetupLog)
                {
                    Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[DEBUG] {0} - {1}.", methodName, result));
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to get certificate", ex);
                if (writeSetupLog)
                {
                    Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[ERROR] {0} - {1}{2}.", methodName, ex.Message, ex.StackTrace));
                }
            }
            return cert;
        }

        /// <summary>
        /// Base64-decodes the string from LorrevexApi.PCERT(), reads it as UTF-8 and copies it char
        /// by char into a SecureString; if decoding throws, the result stays null.
        /// </summary>
        private static SecureString GetCertificatePw()
        {
            SecureString secureString = null;
            MethodBase method = MethodBase.GetCurrentMethod();
            string methodName = method.ReflectedType.Name + "." + method.Name;
            try
            {
                byte[] bytes = Convert.FromBase64String(LorrevexApi.PCERT());
                secureString = new SecureString();
                string password = Encoding.UTF8.GetString(bytes);
                for (int i = 0; i < password.Length; i++)
                {
                    secureString.AppendChar(password[i]);
                }
                // Locks the string, because the same instance is handed to both loaders in turn.
                secureString.MakeReadOnly();
            }
            catch (Exception ex)
            {
                _log.Error("Failed to get certificate password", ex);
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[ERROR] {0} - {1}{2}.", methodName, ex.Message, ex.StackTrace));
            }
            return secureString;
        }

        public static X509Certificate2 GetCertFromFile(string pfxFile, SecureString secureString)
        {
            X509Certificate2 cert = null;
            MethodBase method = MethodBase.GetCurrentMethod();
            string methodName = method.ReflectedType.Name + "." + method.Name;
            try
            {
                // Enum.GetValues orders flags by value, so DefaultKeySet (0) is tried first; each
                // flag is used alone, never combined.
                foreach (X509KeyStorageFlags keyFlag in Enum.GetValues(typeof(X509KeyStorageFlags)))
                {
                    cert = new X509Certificate2(pfxFile, secureString, keyFlag);
                    // If no flag yields a private key, cert keeps the last certificate loaded; if
                    // a later attempt throws, the catch leaves cert as the previous attempt's
                    // certificate.
                    if (cert.PrivateKey != null)
                    {
                        break;
                    }
                }
                // Written whenever the loop ends without an exception, including the case where no
                // private key was found.
                string result = "Get certificate from file is successfull.";
                _log.Debug(result);
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[DEBUG] {0} - {1}.", methodName, result));
            }
            catch (Exception ex)
            {
                _log.Error("Failed to get certificate from file", ex);
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[ERROR] {0} - {1}{2}.", methodName, ex.Message, ex.StackTrace));
            }
            return cert;
        }

        /// <summary>
        /// Same flag search as GetCertFromFile, but the file is read into memory and passed to
        /// Import instead of being opened by path.
        /// </summary>
        public static X509Certificate2 GetCertFromRawData(string pfxFile, SecureString secureString)
        {
            X509Certificate2 cert = null;
            MethodBase method = MethodBase.GetCurrentMethod();
            string methodName = method.ReflectedType.Name + "." + method.Name;
            try
            {
                using (FileStream fileStream = new FileStream(pfxFile, FileMode.Open, FileAccess.Read))
                {
                    // The whole file is sized into one buffer; the cast means the length is taken
                    // as an int.
                    int length = (int)fileStream.Length;
                    byte[] rawData = new byte[length];
                    // A zero-byte file skips the import, so cert stays null while the success
                    // message is still logged.
                    if (fileStream.Read(rawData, 0, length) > 0)
                    {
                        foreach (X509KeyStorageFlags keyFlag in Enum.GetValues(typeof(X509KeyStorageFlags)))
                        {
                            // A new instance per flag, so one attempt's imported state is not
                            // reused by the next.
                            cert = new X509Certificate2();
                            cert.Import(rawData, secureString, keyFlag);
                            if (cert.PrivateKey != null)
                            {
                                break;
                            }
                        }
                    }
                }
                string result = "Get certificate from rawdata is successfull.";
                _log.Debug(result);
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[DEBUG] {0} - {1}.", methodName, result));
            }
            catch (Exception ex)
            {
                _log.Error("Failed to get certificate from rawdata", ex);
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[ERROR] {0} - {1}{2}.", methodName, ex.Message, ex.StackTrace));
            }
            return cert;
        }

        public static void AddCert(X509Certificate2 cert)
        {
            MethodBase method = MethodBase.GetCurrentMethod();
            string methodName = method.ReflectedType.Name + "." + method.Name;
            // Both stores are always tried; each returns 0 or 1, so storeCount is 0 to 2, and e.g.
            // LocalMachine throwing while CurrentUser succeeds gives 1, which counts as success.
            int storeCount = AddCertToStore(cert, StoreLocation.LocalMachine) + AddCertToStore(cert, StoreLocation.CurrentUser);
            string text = ((storeCount <= 0) ? "Certificate not added." : "Add certificate is successfull.");
            _log.Debug(text);
            Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[DEBUG] {0} - {1}.", methodName, text));
        }

        /// <summary>
        /// Returns 1 when opening and adding finish without an exception, and 0 after any
        /// exception, which is logged here.
        /// </summary>
        public static int AddCertToStore(X509Certificate2 cert, StoreLocation storeLocation)
        {
            MethodBase method = MethodBase.GetCurrentMethod();
            string methodName = method.ReflectedType.Name + "." + method.Name;
            int result = 0;
            try
            {
                // StoreName.Root is the trusted root authorities store; the using block disposes
                // the store after the add.
                using (X509Store x509Store = new X509Store(StoreName.Root, storeLocation))
                {
                    x509Store.Open(OpenFlags.ReadWrite);
                    // The public certificate alone: its private key stays out of the trusted root store.
                    x509Store.Add(new X509Certificate2(cert.RawData));
                }
                result = 1;
                string text = string.Format(CultureInfo.InvariantCulture, "Add certificate to store {0} is successfull", storeLocation);
                _log.Debug(text);
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[DEBUG] {0} - {1}.", methodName, text));
            }
            catch (Exception ex)
            {
                string message = string.Format(CultureInfo.InvariantCulture, "Failed to add certificate to store {0}", storeLocation);
                _log.Error(message, ex);
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[ERROR] {0} - {1}{2}.", methodName, ex.Message, ex.StackTrace));
            }
            return result;
        }

        /// <summary>
        /// Mirrors AddCert for removal across both stores.
        /// </summary>
        public static void RemoveCert(X509Certificate2 cert)
        {
            MethodBase method = MethodBase.GetCurrentMethod();
            string methodName = method.ReflectedType.Name + "." + method.Name;
            int storeCount = RemoveCertFromStore(cert, StoreLocation.LocalMachine) + RemoveCertFromStore(cert, StoreLocation.CurrentUser);
            string text = ((storeCount <= 0) ? "Certificate not removed." : "Remove certificate is successfull.");
            _log.Debug(text);
            Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[DEBUG] {0} - {1}.", methodName, text));
        }

        /// <summary>
        /// Returns 1 when the store opens and Remove runs without an exception, so 1 does not show
        /// that anything was actually present and removed.
        /// </summary>
        public static int RemoveCertFromStore(X509Certificate2 cert, StoreLocation storeLocation)
        {
            MethodBase method = MethodBase.GetCurrentMethod();
            string methodName = method.ReflectedType.Name + "." + method.Name;
            int result = 0;
            try
            {
                using (X509Store x509Store = new X509Store(StoreName.Root, storeLocation))
                {
                    x509Store.Open(OpenFlags.ReadWrite);
                    x509Store.Remove(cert);
                }
                result = 1;
                string text = string.Format(CultureInfo.InvariantCulture, "Remove certificate to store {0} is successfull", storeLocation);
                _log.Debug(text);
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[DEBUG] {0} - {1}.", methodName, text));
            }
            catch (Exception ex)
            {
                string message = string.Format(CultureInfo.InvariantCulture, "Failed to remove certificate from store {0}", storeLocation);
                _log.Error(message, ex);
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[ERROR] {0} - {1}{2}.", methodName, ex.Message, ex.StackTrace));
            }
            return result;
        }
    }
}
