/*
 * Helpers for turning strings into base64 text: AES-CBC encryption with a caller-supplied key, SM2
 * encryption under a public key embedded in the code, and plain UTF-8 base64 encoding and
 * decoding. ReadKeyFromString parses the PEM key that ECCEncrypt uses.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace MelriVia.Service
{
    public class Cryptor
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);   // Logger instance.
        /// <summary>
        /// Returns "" for null or empty input or key, and string.Empty if encryption throws. The
        /// UTF-8 bytes of key become the AES key, so their length must be a valid AES size; for
        /// example, 32 ASCII characters give 32 bytes, while other lengths make the assignment
        /// throw and land in the catch.
        /// </summary>
        public static string AESEncrypt256(string input, string key)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(key))
                return "";

            try
            {
                RijndaelManaged aesEncryption = new RijndaelManaged();
                aesEncryption.KeySize = 256;
                aesEncryption.BlockSize = 128;
                aesEncryption.Mode = CipherMode.CBC;
                aesEncryption.Padding = PaddingMode.PKCS7;
                aesEncryption.Key = Encoding.UTF8.GetBytes(key);
                aesEncryption.IV = new byte[16];

                var crypto = aesEncryption.CreateEncryptor(aesEncryption.Key, aesEncryption.IV);

                byte[] encryptedBytes = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    // The CryptoStream must be disposed before ms.ToArray(), because disposal
                    // writes the final padded block; reading ms inside this block would lose it.
                    using (CryptoStream cs = new CryptoStream(ms, crypto, CryptoStreamMode.Write))
                    {
                        byte[] plainBytes = Encoding.UTF8.GetBytes(input);
                        cs.Write(plainBytes, 0, plainBytes.Length);
                    }
                    // PKCS7 pads up to the next 16-byte boundary, so a 5-byte input becomes 16
                    // bytes (24 base64 characters) and a 16-byte input becomes 32 bytes.
                    encryptedBytes = ms.ToArray();
                }

                return Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike AESEncrypt256, exceptions are not caught here: parsing or encryption errors reach
        /// the caller. Null or empty text returns "".
        /// </summary>
        public static string ECCEncrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            // The embedded PEM is parsed again on every call; passing false makes
            // ReadKeyFromString cast the parsed object directly to a key parameter.
            AsymmetricKeyParameter publicKey = ReadKeyFromString(@"-----BEGIN PUBLIC KEY-----
                MIIBMzCB7AYHKoZIzj0CATCB4AIBATAsBgcqhkjOPQEBAiEA////////////////
                /////////////////////v///C8wRAQgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA
                AAAAAAAAAAAEIAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAHBEEEeb5m
                fvncu6xVoGKVzocLBwKb/NstzijZWfKBWxb4F5hIOtp3JqPEZV2k+/wOEQio/Re0
                SKaFVBmcR9CP+xDUuAIhAP////////////////////66rtzmr0igO7/SXozQNkFB
                AgEBA0IABI+dqBlKGsguzO5+Jc3MIXMYnIYL4Yiw01T2Dox8yjDJHZ13dz6niKz7
                2pCasuQMYlnVk8ZVxDJt/LVxjj/AOsc=
                -----END PUBLIC KEY-----", false);

            SM2Engine sm2Engine = new SM2Engine();
            // true selects encryption mode; the SecureRandom supplies fresh randomness, so the
            // same text gives different ciphertext on each call.
            sm2Engine.Init(true, new ParametersWithRandom(publicKey, new SecureRandom()));

            // Get the text, then retrieve its bytes
            byte[] plainBytes = Encoding.UTF8.GetBytes(text);

            // The ciphertext is longer than the plaintext, because the engine adds its own fixed
            // overhead to the message bytes.
            byte[] cipherTextBytes = sm2Engine.ProcessBlock(plainBytes, 0, plainBytes.Length);
            // Our final SM2 ciphertext base64 string
            return Convert.ToBase64String(cipherTextBytes);
        }

        /// <summary>
        /// When isPrivateKey is true the PEM must parse to a key pair and its private half is
        /// returned; otherwise it must parse directly to a key parameter. A PEM of the other kind
        /// fails with InvalidCastException.
        /// </summary>
        public static AsymmetricKeyParameter ReadKeyFromString(string pemEncodeKey, bool isPrivateKey = false)
        {
            using (var keySR = new StringReader(pemEncodeKey))
            {
                var keyPair = new PemReader(keySR).ReadObject();

                if (isPrivateKey)
                    return ((AsymmetricCipherKeyPair)keyPair).Private;
                else
                    return (AsymmetricKeyParameter)keyPair;
            }
        }

        public static string Base64Encode(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return "";

            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Returns "" for null or empty input; text that is not valid base64 throws FormatException
        /// to the caller.
        /// </summary>
        public static string Base64Decode(string base64String)
        {
            if (string.IsNullOrEmpty(base64String))
                return "";

            var base64EncodedBytes = System.Convert.FromBase64String(base64String);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
