/*
 * Loads one X.509 certificate with its private key from a PFX file next to the running assembly
 * and adds it to, or removes it from, the Root certificate store. The public GetCert fills the
 * static password and path fields first. It then calls the private loaders one after another with
 * different key storage flags, stopping at the first that succeeds. Each loader writes into the
 * shared static _certificate, so the field always holds the outcome of the latest attempt. The
 * store methods try the local machine store first and fall back to the current user's store,
 * logging rather than throwing on failure.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MelriVia.Service
{
    public class CertHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);   // Logger instance.
        /// <summary>
        /// Shared result of the loaders: it holds the loaded certificate after a success and is
        /// reset to null after a failed attempt; GetCert() returns it.
        /// </summary>
        private static X509Certificate2 _certificate = null;        // Certificate instance.
        /// <summary>
        /// Filled by GetCert() before any loader runs, because both loaders read it without
        /// checking it.
        /// </summary>
        private static string _passwd;                              // Default password key.
        private static string _pfxFile;                             // Default pfx file path.

        /// <summary>
        /// Returns true whenever the constructor does not throw; the private-key check below only
        /// decides whether a debug line is written, not the result. When useFlag is false the flag
        /// argument is ignored and the two-argument constructor is used.
        /// </summary>
        private static bool GetCert(bool useFlag, X509KeyStorageFlags flag = X509KeyStorageFlags.DefaultKeySet)
        {
            try
            {
                if (!useFlag)
                    _certificate = new X509Certificate2(_pfxFile, _passwd);
                else
                    _certificate = new X509Certificate2(_pfxFile, _passwd, flag);

                if (_certificate.PrivateKey != null)
                {
                    if (!useFlag)
                        _logger.Debug("GetCert is successfull.");
                    else
                        _logger.DebugFormat(System.Globalization.CultureInfo.InvariantCulture, "GetCert is successfull with X509KeyStorageFlags: {0}.", flag);
                }

                return true;
            }
            catch
            {
                // Clears any certificate left over from an earlier attempt, so a failure leaves
                // _certificate null.
                _certificate = null;
                return false;
            }
        }

        /// <summary>
        /// Same contract as GetCert(bool, flag), but imports from bytes already read into memory
        /// into a fresh, empty certificate instance.
        /// </summary>
        private static bool GetCertFromRawData(byte[] rawData, X509KeyStorageFlags flag)
        {
            try
            {
                _certificate = new X509Certificate2();
                _certificate.Import(rawData, _passwd, flag);

                if (_certificate.PrivateKey != null)
                    _logger.DebugFormat(System.Globalization.CultureInfo.InvariantCulture, "GetCertFromRawData is successfull with X509KeyStorageFlags: {0}", flag);

                return true;
            }
            catch
            {
                _certificate = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the loaded certificate, or null if every file and byte attempt failed or the
        /// password could not be produced. Later attempts run only while isSuccess is false, so the
        /// first success wins.
        /// </summary>
        public static X509Certificate2 GetCert()
        {
            var method = System.Reflection.MethodBase.GetCurrentMethod();

            try
            {
                // The password comes from base64-decoding the string from SVPNAPI.PCERT() and
                // reading the bytes as UTF-8; input that is not valid base64 throws
                // FormatException, which the outer catch handles.
                _passwd = Encoding.UTF8.GetString(System.Convert.FromBase64String(SVPNAPI.PCERT()));
                // Builds the path with a backslash, so the file is expected beside the executing
                // assembly on a Windows-style path.
                _pfxFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\melrivia.pfx";

                bool isSuccess = GetCert(false, X509KeyStorageFlags.DefaultKeySet);
                if (!isSuccess)
                    isSuccess = GetCert(true, X509KeyStorageFlags.PersistKeySet);
                if (!isSuccess)
                    isSuccess = GetCert(true, X509KeyStorageFlags.MachineKeySet);
                if (!isSuccess)
                    isSuccess = GetCert(true, X509KeyStorageFlags.Exportable);
                if (!isSuccess)
                    isSuccess = GetCert(true, X509KeyStorageFlags.UserKeySet);
                if (!isSuccess)
                    isSuccess = GetCert(true, X509KeyStorageFlags.DefaultKeySet);

                // Fallback once all six file-based attempts have failed: read the file into memory
                // once, then try the byte import with five flag values.
                if (!isSuccess)
                {
                    using (FileStream fs = new FileStream(_pfxFile, FileMode.Open, FileAccess.Read))
                    {
                        // The buffer is sized from the stream length cast to Int32, and the whole
                        // array is passed to the import.
                        Int32 iLen = (Int32)fs.Length;
                        byte[] data = new byte[iLen];
                        fs.Read(data, 0, iLen);

                        isSuccess = GetCertFromRawData(data, X509KeyStorageFlags.PersistKeySet);
                        if (!isSuccess)
                            isSuccess = GetCertFromRawData(data, X509KeyStorageFlags.MachineKeySet);
                        if (!isSuccess)
                            isSuccess = GetCertFromRawData(data, X509KeyStorageFlags.Exportable);
                        if (!isSuccess)
                            isSuccess = GetCertFromRawData(data, X509KeyStorageFlags.UserKeySet);
                        if (!isSuccess)
                            isSuccess = GetCertFromRawData(data, X509KeyStorageFlags.DefaultKeySet);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception here, such as a missing file in the fallback read, makes the
                // method return null.
                _certificate = null;
                _logger.Error(ex);
                Globals.LogToFileAppend(method.ReflectedType.Name + "." + method.Name + " - Get Password " + ex.Message);
            }

            return _certificate;
        }

        /// <summary>
        /// Adds the certificate to the Root store of the local machine; if any exception occurs
        /// there, it retries with the current user's Root store. The method never throws: a failure
        /// in the second store is only logged.
        /// </summary>
        public static void AddCertToStore(X509Certificate2 cert)
        {
            try
            {
                using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(cert);
                }

                Globals.LogToFileAppend("CertHelper.AddCertToStore - Add Certificate  is successfull.\r\n");
            }
            catch
            {
                try
                {
                    using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(cert);
                    }

                    Globals.LogToFileAppend("CertHelper.AddCertToStore - Add Certificate is successfull.\r\n");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    Globals.LogToFileAppend("CertHelper.AddCertToStore - Add Certificate is error: " + ex.Message + "\r\n");
                }
            } 
        }

        /// <summary>
        /// Mirrors AddCertToStore: it removes from the local machine Root store first, then from
        /// the current user's Root store if the first try throws, and only logs errors.
        /// </summary>
        public static void RemoveCertFromStore(X509Certificate2 certificate)
        {
            try
            {
                using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(certificate);
                }

                Globals.LogToFileAppend("CertHelper.RemoveCertFromStore - Remove Certificate  is successfull.\r\n");
            }
            catch
            {
                try
                {
                    using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        store.Remove(certificate);
                    }

                    Globals.LogToFileAppend("CertHelper.RemoveCertFromStore - Remove Certificate is successfull.\r\n");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    Globals.LogToFileAppend("CertHelper.RemoveCertFromStore - Remove Certificate is error: " + ex.Message + "\r\n");
                }
            }
        }
    }
}
