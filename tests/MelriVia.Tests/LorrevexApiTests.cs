using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MelriVia.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;
using static MelriVia.Tests.TestSupport;

namespace MelriVia.Tests
{
    public class LorrevexApiTests
    {
        /// <summary>SM2 adds 97 bytes to the plain text: the point C1 (65), the hash C3 (32).</summary>
        private const int Sm2Overhead = 97;

        [Fact]
        public void AnswerAfterMakeSecretKeyIsSignedWithThatKey()
        {
            // The key is returned in plain text. Later answers are tokens that only decode with
            // it.
            var key = Call("MakeSecretKey", "example.test");

            Assert.Matches("^[A-Za-z0-9]{32}$", key);
            var token = Call("INI");
            Assert.Equal("INI|1", DecodeToken(token, key));
        }

        [Fact]
        public void CsPhoneAnswersForTheGatewayThatEnpcConnectedTo()
        {
            Assert.Equal("1", CallValue("ENPC", "gw.example.test|user|pwd|1"));
            Assert.Equal("1", CallValue("CSPHONE"));

            // An empty user fails the connection, and CSPHONE then reports "0" for that gateway.
            Assert.Equal("0", CallValue("ENPC", "gw.example.test||pwd|1"));
            Assert.Equal("0", CallValue("CSPHONE"));
        }

        [Fact]
        public void AddTrustSiteAnswersAtOnceAndCheckTrustSiteSeesIt()
        {
            Assert.Equal("1", Call("AddTrustSite"));
            Assert.Equal("1", CallValue("CheckTrustSite", "https://example.test"));
        }

        [Fact]
        public void GetMarsSendsTheKeyAndTwentyDistinctAddresses()
        {
            // 25 addresses over i % 22 give 22 distinct ones, since i = 22..24 repeat 00..02. Only
            // the first 20 distinct addresses are sent, so both the deduplication and the cap are
            // exercised.
            var fed = Enumerable.Range(0, 25).Select(i => string.Format("02:00:00:00:00:{0:X2}", i % 22)).ToList();
            Environment.SetEnvironmentVariable("LORREVEX_STUB_MACS", string.Join("|", fed));
            try
            {
                var cipher = Convert.FromBase64String(CallValue("get_MARS", "ONE-TIME-KEY"));

                // SM2 output is random, so only its length is compared against the expected plain
                // text.
                var sent = "ONE-TIME-KEY|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("|", fed.Distinct().Take(20))));
                Assert.Equal(Encoding.UTF8.GetByteCount(sent) + Sm2Overhead, cipher.Length);
            }
            finally
            {
                // Cleared so that other tests don't see the stubbed addresses.
                Environment.SetEnvironmentVariable("LORREVEX_STUB_MACS", null);
            }
        }

        [Fact]
        public void GetRegPcInfoAnswersWithEmptySerialsWithoutWmi()
        {
            Environment.SetEnvironmentVariable("LORREVEX_STUB_MACS", "02:00:00:00:00:01|02:00:00:00:00:02");
            try
            {
                var cipher = Convert.FromBase64String(CallValue("GetRegPCInfo", "ONE-TIME-KEY"));

                // The serials are empty because no WMI answers. Only the length of the JSON plus
                // the overhead can be checked.
                var json = JsonConvert.SerializeObject(new RegPCInfo
                {
                    OneTimeKey = "ONE-TIME-KEY",
                    MacAddress = Convert.ToBase64String(Encoding.UTF8.GetBytes("02:00:00:00:00:01|02:00:00:00:00:02")),
                    HDDSerialNumber = string.Empty,
                    PCSerialNumber = string.Empty
                });
                Assert.Equal(Encoding.UTF8.GetByteCount(json) + Sm2Overhead, cipher.Length);
            }
            finally
            {
                Environment.SetEnvironmentVariable("LORREVEX_STUB_MACS", null);
            }
        }

        [Fact]
        public void CreateUrlShortCutAnswersOneAndNothingWithTooFewParameters()
        {
            Assert.Equal("1", Call("CreateUrlShortCut", "MelriVia Test|https://example.test|--page|icon.ico"));
            // Too few parameters give an empty answer, not "0".
            Assert.Equal(string.Empty, Call("CreateUrlShortCut", "MelriVia Test"));
        }

        [Fact]
        public void ProcessCheckTellsARunningProcessFromAMissingOne()
        {
            Assert.Equal("1", CallValue("ProcessCheck", Process.GetCurrentProcess().ProcessName));
            Assert.Equal("0", CallValue("ProcessCheck", "NoSuchProcess" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void WosCallsReachTheAgent()
        {
            Assert.Equal("1", CallValue("ENPC_WOS", "https://wos.example.test|user|pwd"));
            Assert.Equal("1", CallValue("ISC_WOS"));
            Assert.Equal("1", CallValue("ESTP_WOS"));
            // The order matters: after ESTP_WOS, ISC_WOS reports "0".
            Assert.Equal("0", CallValue("ISC_WOS"));
            Assert.Equal(string.Empty, Call("ENPC_WOS", "https://wos.example.test"));
        }

        [Fact]
        public void RunWatchManStartsThePathThatTheRegistryNames()
        {
            var mark = Path.Combine(Path.GetTempPath(), "watchman-" + Guid.NewGuid().ToString("N"));
            var script = mark + ".sh";
            File.WriteAllText(script, "#!/bin/sh\ntouch '" + mark + "'\n");
            // Process.Start under Mono needs the script to be executable.
            Process.Start("chmod", "+x " + script).WaitForExit();
            // ExePath under this key names what RunWatchMan starts. The mark file only appears if
            // the script ran.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Quavilor SDS\SECVPNWatchMan"))
            {
                key.SetValue("ExePath", script);
            }

            Assert.Equal("1", Call("RunWatchMan"));
            Assert.True(File.Exists(mark));
        }

        [Fact]
        public void SetRegStringValueMaximisesTheDesktopViewers()
        {
            // Each of the three viewers must end up Maximized, with both size values removed.
            var paths = new[] { "DT-SECSBC03", "DT-SECSBC12", "DT-SECTEST" }.Select(name => @"Software\Citrix\XenDesktop\DesktopViewer\" + name).ToList();
            foreach (var path in paths)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(path))
                {
                    key.SetValue("SessionSizeHeight", "600");
                    key.SetValue("SessionSizeWidth", "800");
                }
            }

            Assert.Equal("1", Call("SetRegStringValue"));

            foreach (var path in paths)
            {
                using (var key = Registry.CurrentUser.OpenSubKey(path))
                {
                    Assert.Equal("Maximized", key.GetValue("InternalWindowState"));
                    Assert.Null(key.GetValue("SessionSizeHeight"));
                    Assert.Null(key.GetValue("SessionSizeWidth"));
                }
            }
        }
    }
}
