using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MelriVia;
using MelriVia.Models;
using MelriVia.Services;
using Xunit;

// The agent's stand-in, the registry, the cert stores and the command log are one per machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriVia.Tests
{
    internal static class TestSupport
    {
        /// <summary>Calls LorrevexApi as WebSocket.OnMessage does.</summary>
        public static string Call(string method, string parameters = null)
        {
            return LorrevexApi.GetValueByAPI(new ReceiveData { Method = method, Params = parameters, SystemType = "LORREVEX" });
        }

        /// <summary>The value that a signed answer carries, after its hash was checked with the key.</summary>
        public static string DecodeToken(string token, string key)
        {
            var parts = Encoding.UTF8.GetString(Convert.FromBase64String(token)).Split('|');
            Assert.Equal(2, parts.Length);
            var value = Cryptor.Base64Decode(parts[0]);
            using (var aes = new RijndaelManaged { Key = Encoding.UTF8.GetBytes(key), IV = new byte[16] })
            using (var decryptor = aes.CreateDecryptor())
            {
                var cipher = Convert.FromBase64String(parts[1]);
                var hash = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                Assert.Equal(Globals.SHA256Hash(value), hash);
            }

            return value;
        }

        /// <summary>Calls LorrevexApi after a handshake and gives the value that its answer carries.</summary>
        public static string CallValue(string method, string parameters = null)
        {
            var key = Globals.SecretKey ?? Globals.MakeSecretKey();
            return DecodeToken(Call(method, parameters), key);
        }

        /// <summary>A fresh log of the Windows programs that the stand-ins in stubs/bin were asked to run.</summary>
        public static string NewCommandLog()
        {
            var log = Path.Combine(Path.GetTempPath(), "melrivia-commands-" + Guid.NewGuid().ToString("N") + ".log");
            Environment.SetEnvironmentVariable("STUB_COMMAND_LOG", log);
            return log;
        }

        public static string ReadCommandLog(string log)
        {
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }
    }
}
