using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using WebSocketSharp;
using WebSocketClient = WebSocketSharp.WebSocket;
using Xunit;
using static MelriVia.Tests.TestSupport;

namespace MelriVia.Tests
{
    /// <summary>
    /// MelriVia.exe started as the README does, under Mono, and a page's WebSocket client.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartsOnceCleansOldLogsAndAnswersSignedOverWss()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelriVia.exe");
            var logs = Path.Combine(Path.GetDirectoryName(exe), "logs");
            Directory.CreateDirectory(logs);
            var oldLog = Path.Combine(logs, "MelriVia.log.20000101");
            File.WriteAllText(oldLog, "old");
            // Dated 31 days back so that start-up treats it as old. The test expects it to be
            // deleted.
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-31));

            using (var first = StartMelriVia(exe))
            using (var page = new WebSocketClient("wss://localhost:" + FormMain.Port + "/"))
            {
                try
                {
                    var answers = new BlockingCollection<string>();
                    // Accepts any server certificate, so the test doesn't depend on what the local
                    // store holds.
                    page.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                    page.OnMessage += (sender, e) => answers.Add(e.Data);
                    var deadline = DateTime.Now.AddSeconds(30);
                    // Retries every 500 ms until the socket opens, 30 s pass, or the process
                    // exits.
                    while (page.ReadyState != WebSocketState.Open && DateTime.Now < deadline && !first.HasExited)
                    {
                        Thread.Sleep(500);
                        page.Connect();
                    }

                    page.Send("{\"Method\":\"MakeSecretKey\",\"Params\":\"example.test\"}");
                    string key;
                    // 10 s per answer. The key comes back in plain text, and the later token must
                    // decode with it.
                    Assert.True(answers.TryTake(out key, 10000));
                    Assert.Matches("^[A-Za-z0-9]{32}$", key);

                    page.Send("{\"Method\":\"GetVersionInfo\"}");
                    string token;
                    Assert.True(answers.TryTake(out token, 10000));
                    Assert.Equal("2.0.0.29", DecodeToken(token, key));

                    // A second start must exit with code 0 within 15 s while the first keeps
                    // running.
                    using (var second = StartMelriVia(exe))
                    {
                        Assert.True(second.WaitForExit(15000));
                        Assert.Equal(0, second.ExitCode);
                    }

                    Assert.False(first.HasExited);
                    Assert.False(File.Exists(oldLog));
                }
                finally
                {
                    page.Close();
                    // Killed so that no instance outlives the test and holds the port.
                    if (!first.HasExited)
                        first.Kill();
                }
            }
        }

        private static Process StartMelriVia(string exe)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
        }
    }
}
