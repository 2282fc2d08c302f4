/*
 * Static string helpers that take UTF-8 text and return base64. AESEncrypt256 runs AES in CBC mode
 * with PKCS7 padding, using the UTF-8 bytes of the key and a 16-byte IV of zeros. ECCEncrypt
 * encrypts with BouncyCastle's SM2Engine against a PEM public key held in the method and parsed by
 * ReadKeyFromString. Null or empty input returns an empty string from every method except
 * ReadKeyFromString.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using log4net;

namespace MelriVia.Services
{
    public static class Cryptor
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static string AESEncrypt256(string input, string key)
        {
            // Returns without logging, whereas an exception below is logged and also yields an
            // empty string.
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(key)) return "";

            //Encrypt base on format: KeySize=256;BlockSize=128
            try
            {
                RijndaelManaged rijndaelManaged = new RijndaelManaged();
                rijndaelManaged.KeySize = 256;
                rijndaelManaged.BlockSize = 128;
                rijndaelManaged.Mode = CipherMode.CBC;
                rijndaelManaged.Padding = PaddingMode.PKCS7;
                // The key must encode to 16, 24 or 32 bytes, and the Key setter throws for other
                // lengths; a 32-character ASCII key gives 32 bytes and so AES-256, but non-ASCII
                // characters take two or more bytes each.
                rijndaelManaged.Key = Encoding.UTF8.GetBytes(key);
                rijndaelManaged.IV = new byte[16];

                var transform = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);
                byte[] bytes = null;

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Disposing the CryptoStream writes the final padded block, so ToArray must
                    // come after this inner block; e.g. 5 input bytes give 16 bytes (24 base64
                    // characters) and 16 input bytes give 32.
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
                    {
                        byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                        cryptoStream.Write(inputBytes, 0, inputBytes.Length);
                    }
                    bytes = memoryStream.ToArray();
                }

                return Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike AESEncrypt256, has no try/catch, so key parsing or encryption errors reach the
        /// caller.
        /// </summary>
        public static string ECCEncrypt(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            string publicKey = @"-----BEGIN PUBLIC KEY-----
                MIIBMzCB7AYHKoZIzj0CATCB4AIBATAsBgcqhkjOPQEBAiEA////////////////
                /////////////////////v///C8wRAQgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA
                AAAAAAAAAAAEIAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAHBEEEeb5m
                fvncu6xVoGKVzocLBwKb/NstzijZWfKBWxb4F5hIOtp3JqPEZV2k+/wOEQio/Re0
                SKaFVBmcR9CP+xDUuAIhAP////////////////////66rtzmr0igO7/SXozQNkFB
                AgEBA0IABI+dqBlKGsguzO5+Jc3MIXMYnIYL4Yiw01T2Dox8yjDJHZ13dz6niKz7
                2pCasuQMYlnVk8ZVxDJt/LVxjj/AOsc=
                -----END PUBLIC KEY-----";

            SM2Engine sM2Engine = new SM2Engine();
            // A fresh SecureRandom each call, so the same text encrypts to different output each
            // time.
            sM2Engine.Init(forEncryption: true, new ParametersWithRandom(ReadKeyFromString(publicKey), new SecureRandom()));

            var input = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(sM2Engine.ProcessBlock(input, 0, input.Length));
        }


        /// <summary>
        /// Reads only the first PEM object; for a private key it expects a key pair and returns its
        /// private half, and a different object type makes the cast throw.
        /// </summary>
        public static AsymmetricKeyParameter ReadKeyFromString(string pemEncodeKey, bool isPrivateKey = false)
        {
            using (StringReader reader = new StringReader(pemEncodeKey))
            {
                PemReader pemReader = new PemReader(reader);
                var pemObject = pemReader.ReadObject();

                if (isPrivateKey)
                    return ((AsymmetricCipherKeyPair)pemObject).Private;
                else
                    return (AsymmetricKeyParameter)pemObject;
            }
        }

        public static string Base64Encode(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";

            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Invalid base64 throws FormatException to the caller, since there is no catch here.
        /// </summary>
        public static string Base64Decode(string base64String)
        {
            if (string.IsNullOrEmpty(base64String)) return "";

            var bytes = Convert.FromBase64String(base64String);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
