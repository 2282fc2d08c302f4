using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MelriVia;
using MelriVia.Service;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;
using static MelriVia.Tests.TestSupport;
using ProgramInfo = MelriVia.Model.ProgramInfo;

namespace MelriVia.Tests
{
    /// <summary>
    /// ProgramManager against a program list on a local HTTP server and programs in Mono's registry.
    /// </summary>
    public sealed class ProgramManagerTests : IDisposable
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string UpgradeCodesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\";
        private const string OneCode = "{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}";
        private const string TwoCode = "{5D6E7F80-1A2B-3C4D-5E6F-708192A3B4C5}";
        private const string ThreeCode = "{A1B2C3D4-E5F6-0718-293A-4B5C6D7E8F90}";
        private const string ThreeUpgradeCode = "{12345678-9ABC-DEF0-1234-56789ABCDEF0}";
        private const string FourCode = "{C0FFEE00-1111-2222-3333-444455556666}";
        private const string SevenCode = "{7E7E7E7E-0000-1111-2222-333344445555}";
        private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

        private readonly HttpListener _server = new HttpListener();
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>();
        private readonly List<string> _keys = new List<string>();
        private readonly string _url;

        public ProgramManagerTests()
        {
            // Port 0 makes the OS pick a free port. The probe stops before HttpListener binds to
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _server.Prefixes.Add(_url);
            _server.Start();
            // A background thread, so a blocked GetContext never keeps the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();

            // One is installed at the list's version. Two, Three, Four and Seven are older than
            // theirs.
            AddUninstallEntry(OneCode, "Prog One", "1.0.0", "MsiExec.exe /I" + OneCode);
            AddUninstallEntry(TwoCode, "Prog Two", "1.0", "MsiExec.exe /I" + TwoCode);
            AddUninstallEntry(ThreeCode, "Prog Three", "0.9", "MsiExec.exe /X" + ThreeCode);
            AddUninstallEntry(FourCode, "Prog Four", "1.5", "MsiExec.exe /X" + FourCode);
            AddUninstallEntry(SevenCode, "Prog Seven", "1.0", "MsiExec.exe /X" + SevenCode);
            // Installer\UpgradeCodes names its keys and values by packed GUIDs.
            _keys.Add(UpgradeCodesKey + "87654321CBA90FED21436587A9CBED0F");
            using (var key = Registry.LocalMachine.CreateSubKey(_keys.Last()))
            {
                // The key is Three's upgrade code packed and the value name is ThreeCode packed.
                // This lets Three's list entry, which names only the upgrade code, lead to
                // ThreeCode.
                key.SetValue("4D3C2B1A6F5E817092A3B4C5D6E7F809", string.Empty);
            }

            // Programs are found by product code (One), by display name (Two, Four) or by upgrade
            // code (Three).
            _files["programs.ini"] = Ini(
                Program(1, "Prog One", "Sys02004", "Sys03003", OneCode, "1.0.0", "N", "", ""),
                Program(2, "Prog Two", "Sys02004", "Sys03003", "Prog Two", "2.0", "Y", "Sys07002", TwoCode)
                    + "SetupFileHash=" + Globals.SHA256Hash("setup of Two").ToUpperInvariant() + "\n",
                Program(3, "Prog Three", "Sys02004", "Sys03004", ThreeUpgradeCode, "1.0", "Y", "Sys07004", ThreeUpgradeCode),
                Program(4, "Prog Four", "Sys02004", "Sys03003", "Prog Four", "2.0", "Y", "Sys07003", "msiexec.exe /x " + FourCode + " /quiet"));
            foreach (var name in new[] { "One", "Two", "Three", "Four", "Five", "Seven" })
            {
                // Every setup body is "setup of <name>". Six has none, so its download gets a 404.
                _files["setup/" + name + ".msi"] = "setup of " + name;
            }
        }

        public void Dispose()
        {
            // Closing makes the pending GetContext throw, which ends Serve.
            _server.Close();
            foreach (var key in _keys)
            {
                // false: a key already gone is not an error.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void GetListProgramInfoAnswersEachProgramsInstallState()
        {
            var programs = JsonConvert.DeserializeObject<List<ProgramInfo>>(CallValue("GetListProgramInfo", _url + "programs.ini"));

            Assert.Equal(new[] { "Prog One", "Prog Two", "Prog Three", "Prog Four" }, programs.Select(p => p.Name));
            // Only One's installed version equals the list's version.
            Assert.Equal(new[] { 1, 0, 0, 0 }, programs.Select(p => p.VerionCheckStatus));
            Assert.All(programs, p => Assert.Equal(1, p.InstalledStatus));
            // The file name is the last segment of DownloadPath.
            Assert.Equal(_url + "setup/Three.msi", programs[2].DownloadPath);
            Assert.Equal("Three.msi", programs[2].FileName);
        }

        [Fact]
        public void CheckUpdateSoftwareUninstallsThePreviousVersionsAndInstallsTheOutdatedOnes()
        {
            // Two's setup matches its hash, Five's does not, Six's download fails; Seven asks to restart and reopen a page.
            _files["programs.ini"] = _files["programs.ini"].Replace("count=4", "count=7")
                + Program(5, "Prog Five", "Sys02004", "Sys03003", "Prog Five", "1.0", "N", "", "")
                + "SetupFileHash=" + Globals.SHA256Hash("another setup") + "\n"
                + Program(6, "Prog Six", "Sys02004", "Sys03003", "Prog Six", "1.0", "N", "", "")
                + Program(7, "Prog Seven", "Sys02004", "Sys03003", "Prog Seven", "2.0", "Y", "Sys07003", "msiexec.exe /x " + SevenCode)
                + "RebootYn=Y\nOpenUrl=http://example.test/\n";
            // RunOnce must exist before Seven's reopen-page value is written.
            Registry.CurrentUser.CreateSubKey(RunOnceKey).Dispose();
            var log = NewCommandLog();
            using (new FormMain())
            {
                // On a thread of its own, as the WebSocket calls it.
#pragma warning disable xUnit1031
                Assert.Equal("1", Task.Run(() => Call("CheckUpdateSoftware", _url + "programs.ini")).Result);
#pragma warning restore xUnit1031
            }

            // The stand-ins record the arguments as the program receives them, joined by spaces.
            var expected = new[]
            {
                "cmd.exe /c msiexec.exe /passive /X " + TwoCode.ToLowerInvariant(),
                "cmd.exe /c msiexec.exe /passive /x" + ThreeCode.ToLowerInvariant(),
                "msiexec.exe /x " + FourCode + " /quiet",
                "msiexec.exe /i " + Path.GetTempPath() + "MelriVia\\Download\\Two.msi /q",
                "msiexec.exe /i " + Path.GetTempPath() + "MelriVia\\Download\\Three.msi /q",
                "msiexec.exe /i " + Path.GetTempPath() + "MelriVia\\Download\\Four.msi /q",
                "msiexec.exe /x " + SevenCode,
                "shutdown.exe -r -t 0",
                "msiexec.exe /i " + Path.GetTempPath() + "MelriVia\\Download\\Seven.msi /q",
            };
            var deadline = DateTime.Now.AddSeconds(30);
            // The loop ends once every expected line is logged. A trailing newline adds one empty
            // piece, so 9 lines give 10 pieces.
            while (DateTime.Now < deadline && ReadCommandLog(log).Split('\n').Length <= expected.Length)
            {
                // The restart's question comes from the download's thread; OK, as a user answers it.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Text == ResourceStrings.MelriVia_Caption()).ToList())
                {
                    // Clicked through BeginInvoke so that the click runs on the thread that owns
                    // the form.
                    box.BeginInvoke(new Action(() => box.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick()));
                }

                Thread.Sleep(200);
            }

            // Time for what a failed download or a wrong hash would start to show.
            Thread.Sleep(1000);

            var lines = ReadCommandLog(log).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Compared sorted, so only which commands ran is checked, not their order. Five (wrong
            // hash), Six (failed download) and One (current) start nothing.
            Assert.Equal(expected.OrderBy(l => l), lines.OrderBy(l => l));
            using (var runOnce = Registry.CurrentUser.OpenSubKey(RunOnceKey, true))
            {
                // The value ends with the URL followed by a space.
                Assert.EndsWith("iexplore.exe\" http://example.test/ ", (string)runOnce.GetValue("VDIReOpenUrl"));
                // Removed so later runs start without it.
                runOnce.DeleteValue("VDIReOpenUrl");
            }
        }

        [Fact]
        public void TagCodesGiveTheNumberAfterTheirTag()
        {
            _files["tags.ini"] = Ini(
                Program(1, "Exe", "Sys02003", "Sys03002", "", "1", "N", "", ""),
                Program(2, "Untagged", "3", "Sys04006", "", "1", "N", "", ""));

            var programs = new ProgramManager().GetListProgramInfo(_url + "tags.ini");

            // "Sys02003" gives 3 and "Sys03002" gives 2. An untagged "3" or an unexpected tag like
            // "Sys04006" gives 0.
            Assert.Equal(new[] { 3, 0 }, programs.Select(p => p.VersionCheckMethod));
            Assert.Equal(new[] { 2, 0 }, programs.Select(p => p.SetupFileType));
        }

        [Fact]
        public void InstalledVersionsCompareAsNumbersPartByPart()
        {
            var versions = new[] { "1.2.3", "1.2.3", "1.9", "1.10", "2.0", "1.9.9", "1.2.3.1", "1.2.3", "1.2", "1.2.0.1" };
            var programs = new List<ProgramInfo>();
            for (var i = 0; i < versions.Length; i += 2)
            {
                var name = "Versioned " + i;
                // Codes end in 00, 02, 04, 06 and 08, one for each pair.
                AddUninstallEntry("{00000000-0000-0000-0000-0000000000" + i.ToString("D2") + "}", name, versions[i], "");
                programs.Add(new ProgramInfo { Name = name, VersionCheckMethod = 4, ExtraData = name, Version = versions[i + 1] });
            }

            programs.Add(new ProgramInfo { Name = "Missing", VersionCheckMethod = 4, ExtraData = "Not Installed", Version = "1.0" });

            new ProgramManager().CheckVersionAllProgram(programs);

            Assert.Equal(new[] { 1, 0, 1, 1, 0, 0 }, programs.Select(p => p.VerionCheckStatus));
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 0 }, programs.Select(p => p.InstalledStatus));
        }

        [Fact]
        public void AFailedCheckLeavesTheNextProgramsCheckedAndAnInstalledBrokerCounts()
        {
            _keys.Add(@"SOFTWARE\Quavilor Networks\SmartAgent");
            using (var key = Registry.LocalMachine.CreateSubKey(_keys.Last()))
            {
                key.SetValue("Version", "1.0");
            }

            var programs = new List<ProgramInfo>
            {
                // A latest build number that is no number fails Nasca's check.
                new ProgramInfo { Name = "Nasca", VersionCheckMethod = 8, Version = "1.0" },
                new ProgramInfo { Name = "Broker", VersionCheckMethod = 3, ExtraData = "SVPNBroker", Version = "2.0" },
                new ProgramInfo { Name = "Prog One", VersionCheckMethod = 4, ExtraData = OneCode, Version = "1.0.0" },
            };
            // The stub reports this build number. It is cleared in finally so other tests don't
            // see it.
            Environment.SetEnvironmentVariable("NASCA_STUB_BUILD_NO", "100");
            try
            {
                new ProgramManager().CheckVersionAllProgram(programs);
            }
            finally
            {
                Environment.SetEnvironmentVariable("NASCA_STUB_BUILD_NO", null);
            }

            // Nasca fails and counts as not installed. Broker is installed at 1.0 but is older
            // than 2.0. One is still checked after Nasca's failure.
            Assert.Equal(new[] { 0, 0, 1 }, programs.Select(p => p.VerionCheckStatus));
            Assert.Equal(new[] { 0, 1, 1 }, programs.Select(p => p.InstalledStatus));
        }

        [Fact]
        public void AMissingProgramListOrServerGivesAnEmptyList()
        {
            Assert.Empty(new ProgramManager().GetListProgramInfo(_url + "missing.ini"));
            // Nothing listens on port 1, so the connection itself fails.
            Assert.Empty(new ProgramManager().GetListProgramInfo("http://127.0.0.1:1/programs.ini"));
        }

        private void AddUninstallEntry(string code, string name, string version, string uninstallString)
        {
            _keys.Add(UninstallKey + code);
            using (var key = Registry.LocalMachine.CreateSubKey(_keys.Last()))
            {
                key.SetValue("DisplayName", name);
                key.SetValue("DisplayVersion", version);
                key.SetValue("UninstallString", uninstallString);
            }
        }

        private string Program(int number, string name, string versionCheckMethod, string setupFileType, string extraData,
            string version, string uninstallPreVersion, string uninstallMethod, string uninstallParam)
        {
            // Number 1 becomes [PatchFile01]. DownloadPath takes the name's last word, so "Prog
            // One" gives setup/One.msi.
            return string.Format(
                "[PatchFile{0:D2}]\nName={1}\nVersionCheckMethod={2}\nSetupFileType={3}\nExtraData={4}\nVersion={5}\n" +
                "DownloadPath={6}setup/{7}.msi\nUninstallPreVersion={8}\nUninstallMethod={9}\nUninstallParam={10}\n",
                number, name, versionCheckMethod, setupFileType, extraData, version, _url, name.Split(' ').Last(),
                uninstallPreVersion, uninstallMethod, uninstallParam);
        }

        private static string Ini(params string[] programs)
        {
            // count must equal the number of sections, which is why the update test rewrites it
            // when it appends programs.
            return "[PatchFileInfo]\ncount=" + programs.Length + "\n" + string.Concat(programs);
        }

        private void Serve()
        {
            while (_server.IsListening)
            {
                try
                {
                    var context = _server.GetContext();
                    string body;
                    // The path without its leading slash is the key: "/setup/Two.msi" looks up
                    // "setup/Two.msi". An unknown path gets a 404 with an empty body.
                    var found = _files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body);
                    context.Response.StatusCode = found ? 200 : 404;
                    var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // Any failure ends the loop, including the one that Close causes.
                    return;
                }
            }
        }
    }
}
