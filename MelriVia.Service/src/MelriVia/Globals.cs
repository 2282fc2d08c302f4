using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IWshRuntimeLibrary;
using log4net;
using log4net.Appender;
using MelriVia.Service;
using Microsoft.Win32;
using File = System.IO.File;

namespace MelriVia
{
    /// <summary>
    /// State and helpers shared by MelriVia.exe and MelriVia.Service.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// The logger is named after Globals, so its entries can be told apart from those of the
        /// classes that call these helpers.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// There are 62 characters, letters and digits only. The rejection bound in MakeSecretKey
        /// is worked out from this count.
        /// </summary>
        private const string KeyChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private const int KeyLength = 32;
        private const int LogKeepDays = 30;

        private static readonly string AppDataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelriVia");

        /// <summary>The gateway that ENPC connected to.</summary>
        public static string GwUrl { get; set; }

        /// <summary>The key that signs every answer, made by MakeSecretKey.</summary>
        public static string SecretKey { get; private set; }

        private static NotifyIcon _notifyIcon;
        private static SynchronizationContext _notifyIconContext;

        /// <summary>The tray icon of FormMain, kept with the context of the thread that made it.</summary>
        public static NotifyIcon NotifyIcon
        {
            get
            {
                return _notifyIcon;
            }

            set
            {
                _notifyIcon = value;
                // Set this on the thread that owns the icon, since ShowBalloonTip posts to the
                // context captured here. If it is set from a thread with no context, the context
                // stays null and the tip is shown on the caller's thread.
                _notifyIconContext = SynchronizationContext.Current;
            }
        }

        /// <summary>
        /// Fills 32 characters from a cryptographic generator and replaces SecretKey, so each call
        /// leaves the previous key stale. The result is ASCII, so it is 32 UTF-8 bytes, which
        /// AESEncrypt256 takes as a 256-bit key.
        /// </summary>
        public static string MakeSecretKey()
        {
            var key = new StringBuilder(KeyLength);
            var buffer = new byte[1];
            using (var random = RandomNumberGenerator.Create())
            {
                while (key.Length < KeyLength)
                {
                    random.GetBytes(buffer);
                    // Drop the top bytes so that every character is equally likely.
                    if (buffer[0] < 256 - (256 % KeyChars.Length))
                    {
                        // With 62 characters, 256 % 62 = 8, so bytes 248 to 255 are drawn again.
                        // Each character then gets exactly 4 of the 248 kept values.
                        key.Append(KeyChars[buffer[0] % KeyChars.Length]);
                    }
                }
            }

            SecretKey = key.ToString();
            return SecretKey;
        }

        /// <summary>
        /// Overwrites domain.txt, and null is written as an empty file. Failures are only logged.
        /// </summary>
        public static void SetDomainToFile(string domain)
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                File.WriteAllText(Path.Combine(AppDataFolder, "domain.txt"), domain ?? string.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public static string GetPatchUrl(string systemType, string patchUrl)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}systemType={2}",
                patchUrl, patchUrl.Contains("?") ? "&" : "?", Uri.EscapeDataString(systemType ?? string.Empty));
        }

        /// <summary>
        /// Returns the lower-case hex of the UTF-8 SHA-256, always 64 characters. Null is hashed as
        /// the empty string.
        /// </summary>
        public static string SHA256Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return string.Concat(hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        public static string Base64Encode(string text)
        {
            return Cryptor.Base64Encode(text);
        }

        /// <summary>
        /// Shows the tray icon's balloon tip, with the text it has now, on the thread that made the icon:
        /// the downloads call it from theirs, and WinForms (Mono's above all) may not be used across threads.
        /// </summary>
        public static void ShowBalloonTip(int timeout)
        {
            // The text is read now, on the caller's thread, and set again inside the callback,
            // because Post returns before the tip is shown.
            var text = NotifyIcon.BalloonTipText;
            SendOrPostCallback show = state =>
            {
                NotifyIcon.BalloonTipText = text;
                NotifyIcon.ShowBalloonTip(timeout);
            };
            if (_notifyIconContext == null)
                show(null);
            else
                _notifyIconContext.Post(show, null);
        }

        /// <summary>
        /// The checks run from oldest to newest. 6.0 and 6.1 must come before the general 6.x case,
        /// which takes 6.2 and 6.3. Major 7 and above is treated as Windows 10, split by ARM and by
        /// bitness.
        /// </summary>
        public static string GetClientOS()
        {
            var os = Environment.OSVersion;
            var is64 = Environment.Is64BitOperatingSystem;
            if (os.Platform == PlatformID.Win32Windows)
                return Constants.OSVER_98NT;
            if (os.Platform != PlatformID.Win32NT)
                return Constants.OSVER_ALL;

            var version = os.Version;
            if (version.Major < 5)
                return Constants.OSVER_98NT;
            if (version.Major == 5)
                return Constants.OSVER_XP;
            if (version.Major == 6 && version.Minor == 0)
                return Constants.OSVER_VISTA;
            if (version.Major == 6 && version.Minor == 1)
                return is64 ? Constants.OSVER_WIN7_64 : Constants.OSVER_WIN7;
            if (version.Major == 6)
                return is64 ? Constants.OSVER_WIN8_64 : Constants.OSVER_WIN8;
            if (RuntimeInformation.OSArchitecture == Architecture.Arm || RuntimeInformation.OSArchitecture == Architecture.Arm64)
                return Constants.OSVER_WIN10_ARM;
            return is64 ? Constants.OSVER_WIN10_64 : Constants.OSVER_WIN10;
        }

        public static string GetPrivateProfileString(string section, string key, string file)
        {
            var value = new StringBuilder(1024);
            SVPNAPI.GetPrivateProfileString(section, key, string.Empty, value, value.Capacity, file);
            return value.ToString();
        }

        public static int GetVersionCheckMethod(string code)
        {
            return GetTagNumber(code, Constants.VERCHECK_TAG, Constants.VERCHECK_LEN);
        }

        public static int GetSetupFileType(string code)
        {
            return GetTagNumber(code, Constants.INSTTYPE_TAG, Constants.INSTTYPE_LEN);
        }

        /// <summary>
        /// Returns the number after the first tagLength characters when code starts with tag,
        /// compared ordinally. Empty code, another tag or a non-number all give 0, which cannot be
        /// told apart from a parsed 0.
        /// </summary>
        private static int GetTagNumber(string code, string tag, int tagLength)
        {
            int number;
            if (string.IsNullOrEmpty(code) || !code.StartsWith(tag, StringComparison.Ordinal)
                || !int.TryParse(code.Substring(tagLength), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return 0;
            }

            return number;
        }

        /// <summary>
        /// Returns an empty string when the key or the value is missing. A 32-bit process on 64-bit
        /// Windows reads the redirected 32-bit view.
        /// </summary>
        public static string RegistryLocalMachine(string subKey, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return key?.GetValue(name)?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// True when current is equal to or newer than latest. Parts are compared as numbers, with
        /// missing parts taken as 0: "1.10" against "1.9" is true, "1.2" against "1.2.0" is true,
        /// and "1.2" against "1.3" is false.
        /// </summary>
        public static bool IsLatestVersion(string currentVersion, string latestVersion)
        {
            if (string.IsNullOrEmpty(currentVersion))
                return false;

            var current = VersionNumbers(currentVersion);
            var latest = VersionNumbers(latestVersion);
            for (var i = 0; i < Math.Max(current.Length, latest.Length); i++)
            {
                var currentPart = i < current.Length ? current[i] : 0;
                var latestPart = i < latest.Length ? latest[i] : 0;
                if (currentPart != latestPart)
                    return currentPart > latestPart;
            }

            return true;
        }

        /// <summary>
        /// Missing parts become 0. A fourth part and any after it are ignored.
        /// </summary>
        public static void StringToVersionNumber(string version, ref int major, ref int minor, ref int revision)
        {
            var numbers = VersionNumbers(version);
            major = numbers.Length > 0 ? numbers[0] : 0;
            minor = numbers.Length > 1 ? numbers[1] : 0;
            revision = numbers.Length > 2 ? numbers[2] : 0;
        }

        /// <summary>The numbers of a version such as "1.2.3.4 (build)": the leading digits of each part.</summary>
        private static int[] VersionNumbers(string version)
        {
            // Each part keeps only its leading digits after trimming: "4 (build)" gives 4, "rc1"
            // gives 0, and a part too large for int gives 0. Null or empty input yields a single
            // 0.
            return (version ?? string.Empty).Split('.').Select(part =>
            {
                int number;
                var digits = new string(part.Trim().TakeWhile(char.IsDigit).ToArray());
                return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : 0;
            }).ToArray();
        }

        /// <summary>
        /// The packed GUID that Installer\UpgradeCodes names its keys by: the first three groups reversed,
        /// the last two with each byte's digits swapped.
        /// </summary>
        public static string GetTransformedGuid(string guid)
        {
            // Example: {12345678-9ABC-DEF0-1234-56789ABCDEF0} becomes
            // 87654321CBA90FED21436587A9CBED0F. Letter case is kept as given.
            var chars = (guid ?? string.Empty).Replace("{", "").Replace("}", "").Replace("-", "").ToCharArray();
            // Anything that is not 32 characters once braces and dashes are stripped is returned
            // unchanged, null included.
            if (chars.Length != 32)
                return guid;

            Array.Reverse(chars, 0, 8);
            Array.Reverse(chars, 8, 4);
            Array.Reverse(chars, 12, 4);
            for (var i = 16; i < 32; i += 2)
            {
                Array.Reverse(chars, i, 2);
            }

            return new string(chars);
        }

        /// <summary>
        /// name is the process name without ".exe". A process that cannot be killed is logged and
        /// the rest are still tried. Kill does not wait for the process to exit.
        /// </summary>
        public static void KillProcess(string name)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    process.Kill();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        public static bool ProcessCheck(string name)
        {
            return Process.GetProcessesByName(name).Length > 0;
        }

        /// <summary>
        /// Blocks until the process exits. Process.Start can return null when no new process is
        /// started, hence the null check. Start failures reach the caller.
        /// </summary>
        public static void ExecuteExe(string path, string arguments)
        {
            using (var process = Process.Start(path, arguments))
            {
                process?.WaitForExit();
            }
        }

        /// <summary>
        /// /c makes cmd exit after the command, so waiting covers the command itself.
        /// </summary>
        public static void ExecCmd(string command, bool wait)
        {
            RunHidden("cmd.exe", "/c " + command, wait);
        }

        public static void ExecMsi(string arguments)
        {
            RunHidden("msiexec.exe", arguments, true);
        }

        public static void ExecPowerShell(string command, bool wait)
        {
            RunHidden("powershell.exe", command, wait);
        }

        public static void ExeUpdatePolicy()
        {
            ExecCmd("gpupdate /force", true);
        }

        private static void RunHidden(string fileName, string arguments, bool wait)
        {
            _logger.DebugFormat(CultureInfo.InvariantCulture, "Run: {0} {1}", fileName, arguments);
            // UseShellExecute must be false for CreateNoWindow to take effect.
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (var process = Process.Start(startInfo))
            {
                // Without wait the handle is disposed at once. The child keeps running and its
                // exit is not observed.
                if (wait)
                    process?.WaitForExit();
            }
        }

        /// <summary>
        /// Writes to HKEY_CURRENT_USER of the running account, creating any missing keys along the
        /// path.
        /// </summary>
        public static void SetRegStringValue(string path, string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(path))
            {
                key?.SetValue(name, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// No error is raised when the key or the value is missing.
        /// </summary>
        public static void DeleteRegField(string path, string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(path, true))
            {
                key?.DeleteValue(name, false);
            }
        }

        /// <summary>
        /// Writes name.lnk to the current user's desktop through the WScript.Shell COM object.
        /// Failures are only logged.
        /// </summary>
        public static void CreateShortCut(string name, string targetPath, string arguments, string iconLocation)
        {
            try
            {
                var linkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                var shortcut = (IWshShortcut)shell.CreateShortcut(linkPath);
                shortcut.TargetPath = targetPath;
                shortcut.Arguments = arguments;
                shortcut.IconLocation = iconLocation;
                shortcut.Description = name;
                shortcut.Save();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Deletes every file older than 30 days by last write time, not only log files, in each
        /// folder used by a log4net FileAppender. One failure, such as a locked file, ends the
        /// sweep for the remaining files.
        /// </summary>
        public static void CleanUpLog()
        {
            try
            {
                var folders = LogManager.GetRepository().GetAppenders().OfType<FileAppender>()
                    .Select(appender => Path.GetDirectoryName(appender.File)).Distinct();
                foreach (var file in folders.Where(Directory.Exists).SelectMany(Directory.GetFiles))
                {
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-LogKeepDays))
                        File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Writes one line per call, stamped with local time in invariant format.
        /// </summary>
        public static void WriteSetupLog(string text)
        {
            LogToFileAppend(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} {1}{2}",
                DateTime.Now, text, Environment.NewLine));
        }

        /// <summary>
        /// Appends text as given with no newline added, creating the folder first. Failures are
        /// only logged, so callers cannot tell whether the write happened.
        /// </summary>
        public static void LogToFileAppend(string text)
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                File.AppendAllText(Path.Combine(AppDataFolder, "setup.log"), text);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }
}
