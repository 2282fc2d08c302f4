/*
 * Reads a program list from a downloaded INI file, decides for each program whether it is
 * installed and current, and downloads and installs the ones that are not. GetListProgramInfo
 * builds ProgramInfo objects. CheckVersionAllProgram fills their VerionCheckStatus and
 * InstalledStatus from the registry, files, a COM lookup, PowerShell or a native call.
 * InstallAllProgram uses those fields to skip current programs, and each download finishes in a
 * handler that checks a SHA-256 hash, optionally uninstalls the previous version, then runs an
 * EXE, MSI or Appx setup. The steps must run in that order, since the list step also creates the
 * download folder that the install step writes into.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using MelriVia.Model;
using log4net;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace MelriVia.Service
{
  /// <summary>
  /// Keeps no per-call state beyond the download folder; everything passed between the check,
  /// install and uninstall steps travels on the ProgramInfo objects the caller supplies.
  /// </summary>
  public class ProgramManager
  {
    /// <summary>
    /// Ends in a backslash because file names are appended by plain concatenation, e.g. the temp
    /// folder plus MelriVia\Download\ plus setup.msi.
    /// </summary>
    private readonly string _downloadPath = Path.GetTempPath() + "MelriVia\\Download\\";
    /// <summary>
    /// One logger shared by all instances, named after this class.
    /// </summary>
    private static readonly ILog _logger =
      LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    public ProgramManager()
    {
    }

    /// <summary>
    /// 全プログラムバージョンのチェック
    /// </summary>
    public void CheckVersionAllProgram(List<ProgramInfo> programs)
    {
      // Failures are caught at two levels: the inner catch logs an error for one program and moves
      // on, so one bad entry (such as a non-numeric build number) leaves that program's fields
      // unchanged while the rest are still checked.
      try
      {
        _logger.Info("Check version programs...");

        foreach (var pInfo in programs)
        {
          var versionCheckSuccess = false;
          // Starts at 0 for each program; the helpers set it to 1 only when they find a trace of
          // the program, whether or not its version is current, and UnInstallProgram later refuses
          // to uninstall when it stays 0.
          var installStatus = 0;

          try
          {
            // A VersionCheckMethod that matches no case leaves VerionCheckStatus and
            // InstalledStatus as they were on the ProgramInfo.
            switch (pInfo.VersionCheckMethod)
            {
              case (int)UnfyVer.unfyVer_DotNet:
                versionCheckSuccess = CheckProgramVersionDotNet(pInfo.Version, ref installStatus);
                pInfo.VerionCheckStatus = versionCheckSuccess ? 1 : 0;
                pInfo.InstalledStatus = installStatus;
                break;

              case (int)UnfyVer.unfyVer_ActiveX:
                versionCheckSuccess = CheckVersionActiveX(pInfo.ExtraData, pInfo.Version, ref installStatus);
                pInfo.VerionCheckStatus = versionCheckSuccess ? 1 : 0;
                pInfo.InstalledStatus = installStatus;
                break;

              case (int)UnfyVer.unfyVer_Exe:
                versionCheckSuccess =
                  CheckProgramVersionExe(pInfo.ExtraData, pInfo.Version, ref installStatus);
                pInfo.VerionCheckStatus = versionCheckSuccess ? 1 : 0;
                pInfo.InstalledStatus = installStatus;
                break;

              case (int)UnfyVer.unfyVer_msi:
                // MSI entries whose Name contains this text are checked through a dedicated
                // registry version value instead of the uninstall list.
                if (pInfo.Name.Contains("LORREVEXClient"))
                {
                  versionCheckSuccess =
                    CheckProgramVersionLORREVEXClient(pInfo.Version, ref installStatus);
                  pInfo.VerionCheckStatus = versionCheckSuccess ? 1 : 0;
                  pInfo.InstalledStatus = installStatus;
                }
                else
                {
                  // ExtraData is first matched against the uninstall list as a display name or
                  // product code; only when that returns false is it treated as an upgrade code
                  // and resolved to a product code for a second lookup. A false can also mean
                  // found but outdated, which still triggers the second lookup.
                  if (CheckVersionSystem(pInfo.ExtraData, pInfo.Version, ref installStatus))
                  {
                    pInfo.VerionCheckStatus = 1;
                    pInfo.InstalledStatus = installStatus;
                  }
                  else
                  {
                    var productCode = GetProductCodeFromUpgradeCode(pInfo.ExtraData);
                    versionCheckSuccess =
                      CheckVersionSystem(productCode, pInfo.Version, ref installStatus);
                    pInfo.VerionCheckStatus = versionCheckSuccess ? 1 : 0;
                    pInfo.InstalledStatus = installStatus;
                  }
                }

                break;

              case (int)UnfyVer.unfyVer_SBCBoker:
                versionCheckSuccess =
                  CheckProgramVersionSBCBroker(pInfo.Version, ref installStatus);
                pInfo.VerionCheckStatus = versionCheckSuccess ? 1 : 0;
                pInfo.InstalledStatus = installStatus;
                break;
              case (int)UnfyVer.unfyVer_Nasca:
                versionCheckSuccess =
                  CheckProgramVersionNasca(pInfo.Version, ref installStatus);
                pInfo.VerionCheckStatus = versionCheckSuccess ? 1 : 0;
                pInfo.InstalledStatus = installStatus;
                break;
              case (int)UnfyVer.unfyVer_Appx:
                versionCheckSuccess = CheckProgramVersionAppx(ref installStatus);
                pInfo.VerionCheckStatus = versionCheckSuccess ? 1 : 0;
                pInfo.InstalledStatus = installStatus;
                break;
            }

            _logger.DebugFormat(CultureInfo.InvariantCulture,
              "Program {0}: VerionCheckStatus={1}; InstalledStatus={2}",
              pInfo.Name, pInfo.VerionCheckStatus, pInfo.InstalledStatus);
          }
          catch (Exception ex)
          {
            _logger.Error(ex);
          }
        }
      }
      catch (Exception ex)
      {
        // The outer catch covers failures outside a single program's check, such as a null list.
        _logger.Error(ex);
      }
      finally
      {
        _logger.Info("Finish check version programs.");
      }
    }

    /// <summary>
    /// プログラムインストール
    /// </summary>
    public void InstallAllProgram(List<ProgramInfo> programs)
    {
      // Downloads are started with DownloadFileAsync, so the loop starts every download without
      // waiting and all later work for a program runs in its completion handler, possibly while
      // other downloads are still in progress. This try block has already exited by the time a
      // handler runs.
      try
      {
        _logger.Info("Installing programs...");
        foreach (var pInfo in programs)
        {
          // Relies on CheckVersionAllProgram having set VerionCheckStatus; a program that was
          // never checked keeps whatever value its ProgramInfo was created with.
          if (pInfo.VerionCheckStatus == (int)UnfyVerStatus.OK)
          {
            _logger.WarnFormat(CultureInfo.InvariantCulture,
              "{0} program is latest.", pInfo.FileName);
            continue;
          }

          _logger.InfoFormat(CultureInfo.InvariantCulture,
            "Downloading Program: {0}", pInfo.FileName);
          Globals.NotifyIcon.BalloonTipText = string.Format(CultureInfo.InvariantCulture,
            ResourceStrings.BalloonTipText_Downloading(), pInfo.Name);
          Globals.ShowBalloonTip(3000);

          using (var client = new WebClient())
          {
            // A leftover file of the same name is removed first, so the hash check below reads the
            // fresh download rather than an old copy.
            var destinationPath = _downloadPath + pInfo.FileName;
            if (File.Exists(destinationPath))
              File.Delete(destinationPath);

            client.DownloadFileCompleted +=
              delegate (object o, AsyncCompletedEventArgs e)
              {
                // A failed or cancelled download is logged and that program is skipped; nothing is
                // retried.
                if (e.Error != null || e.Cancelled)
                {
                  _logger.Error(string.Format(CultureInfo.InvariantCulture,
                    "Program {0} download is failed.", pInfo.FileName), e.Error);
                  return;
                }

                // An empty SetupFileHash skips verification; otherwise the lowercase hex SHA-256
                // from GetFileHash is compared ignoring case, so an uppercase hash in the INI also
                // matches.
                if (!string.IsNullOrEmpty(pInfo.SetupFileHash) && !string.Equals(GetFileHash(destinationPath),
                      pInfo.SetupFileHash, StringComparison.OrdinalIgnoreCase))
                {
                  _logger.ErrorFormat(CultureInfo.InvariantCulture,
                    "Program {0} does not match its SetupFileHash.", pInfo.FileName);
                  return;
                }

                _logger.InfoFormat(CultureInfo.InvariantCulture,
                  "Program {0} download is success.", pInfo.FileName);

                Globals.NotifyIcon.BalloonTipText = string.Format(CultureInfo.InvariantCulture,
                  ResourceStrings.BalloonTipText_Installing(), pInfo.Name);
                Globals.ShowBalloonTip(3000);

                //3.ファイルパスをセットする
                pInfo.FullSetupPath = destinationPath;

                //3.uninstall previous version program
                if (pInfo.UninstallPreVersion == "Y" || pInfo.UninstallPreVersion == "y")
                {
                  // The uninstall runs before the new setup and after FullSetupPath is set,
                  // because two of the uninstall methods run the downloaded file itself.
                  _logger.InfoFormat(CultureInfo.InvariantCulture,
                    "Uninstalling Pre Version", pInfo.Name);
                  UnInstallProgram(pInfo);
                }

                Thread.Sleep(200);

                //3.その他プログラムのインストール
                _logger.InfoFormat(CultureInfo.InvariantCulture,
                  "Installing program: {0}", pInfo.Name);
                // SBCBroker files go through the same MSI install as Msi; a SetupFileType that
                // matches no case installs nothing but still reaches the HDCType step below.
                switch (pInfo.SetupFileType)
                {
                  case (int)FileType.Exe:
                    StartProgramInstallExe(pInfo);
                    break;
                  case (int)FileType.Msi:
                    StartProgramInstallMsi(pInfo);
                    break;
                  case (int)FileType.SBCBroker:
                    StartProgramInstallMsi(pInfo);
                    break;
                  case (int)FileType.Appx:
                    StartProgramInstallAppx(pInfo);
                    break;
                }

                // The comparison is exact and case-sensitive; DoAfterCitrixInstall runs as soon as
                // the install call above returns.
                if (pInfo.HDCType == "Citrix")
                {
                  DoAfterCitrixInstall();
                }
              };

            //1.ファイルダウンロード
            client.DownloadFileAsync(new Uri(pInfo.DownloadPath), destinationPath);
          }
        }
      }
      catch (Exception ex)
      {
        // Catches only errors raised while starting downloads, such as an invalid DownloadPath
        // passed to new Uri.
        _logger.Error(ex);
      }
      finally
      {
        _logger.Info("Finish install programs.");
      }
    }

    /// <summary>
    /// LORREVEXProgramInfo.iniファイルのプログラム一覧を取得する
    /// </summary>
    public List<ProgramInfo> GetListProgramInfo(string patchUrl)
    {
      // The list is returned even when an exception interrupts downloading or parsing, so callers
      // get an empty or partial list rather than an exception.
      var programsInfo = new List<ProgramInfo>();
      try
      {
        _logger.Info("Get list programs...");
        // Creating the folder here is what lets InstallAllProgram later write downloads into it.
        if (!Directory.Exists(_downloadPath))
        {
          Directory.CreateDirectory(_downloadPath);
        }
        
        // The INI is downloaded to temp.ini and re-saved under the final name, so the parser only
        // sees the converted copy.
        var destPathFile = _downloadPath + "LORREVEXProgramInfo.ini";
        var tempPathFile = _downloadPath + "temp.ini";
        //もし存在していたら ファイル削除
        if (File.Exists(destPathFile))
        {
          File.Delete(destPathFile);
        }

        _logger.DebugFormat(CultureInfo.InvariantCulture,
          "Download file from {0}", patchUrl);
        using (var client = new WebClient())
        {
          client.Headers["User-Agent"] = "GetWebFile/1.0";
          client.Headers["Cookie"] = "clientOS=" + Globals.GetClientOS();
          // DownloadFile is synchronous and throws on failure, which jumps to the catch and
          // returns an empty list.
          client.DownloadFile(patchUrl, tempPathFile);
        }

        _logger.DebugFormat(CultureInfo.InvariantCulture,
          "Download LORREVEXProgramInfo.ini file is successful.");

        if (File.Exists(tempPathFile))
        {
          //2.ユニコードタイプに変換する
          var text = File.ReadAllText(tempPathFile);
          // ReadAllText honours a byte-order mark or else decodes UTF-8; the text is rewritten as
          // UTF-16 with a byte-order mark, the form in which the Windows private-profile functions
          // read non-ASCII INI text.
          File.WriteAllText(destPathFile, text, Encoding.Unicode);
          File.Delete(tempPathFile);
        }

        // A missing count key yields 0, so no entries are read; otherwise one section is read per
        // counted entry.
        if (File.Exists(destPathFile))
        {
          //1.Read INI File
          var programCount = SVPNAPI.GetPrivateProfileInt("PatchFileInfo", "count", 0, destPathFile);
          _logger.DebugFormat(CultureInfo.InvariantCulture,
            "Has {0} program", programCount.ToString(CultureInfo.InvariantCulture));
          for (var i = 0; i < programCount; i++)
          {
            // Section names use a two-digit index counted from 1: i = 0 gives PatchFile01, i = 8
            // gives PatchFile09, i = 9 gives PatchFile10; past 99 the index grows to three digits,
            // e.g. PatchFile100.
            _logger.DebugFormat(CultureInfo.InvariantCulture,
              "Get information program row number {0}",
              (i + 1).ToString(CultureInfo.InvariantCulture));

            //Get program information
            //section - ③PatchFile”カウント”,④PatchFile”01”～ PatchFile”99” ごとに作業
            var section = string.Format(CultureInfo.InvariantCulture,
              "PatchFile{0}",
              ((i < 9 ? "0" : "") + (i + 1).ToString(CultureInfo.InvariantCulture)));

            // Every key is read as a string; VersionCheckMethod and SetupFileType are mapped to
            // ints by Globals helpers so they can be compared with the UnfyVer and FileType values
            // in the switches.
            var name = Globals.GetPrivateProfileString(section, "Name", destPathFile);
            var versionCheckMethod =
              Globals.GetVersionCheckMethod(Globals.GetPrivateProfileString(section, "VersionCheckMethod", destPathFile));
            var setupFileType =
              Globals.GetSetupFileType(Globals.GetPrivateProfileString(section, "SetupFileType", destPathFile));
            var extraData =
              Globals.GetPrivateProfileString(section, "ExtraData", destPathFile);
            var version = Globals.GetPrivateProfileString(section, "Version", destPathFile);
            var osVersion = Globals.GetPrivateProfileString(section, "OSVersion", destPathFile);
            var description =
              Globals.GetPrivateProfileString(section, "Description", destPathFile);
            var downloadPath =
              Globals.GetPrivateProfileString(section, "DownloadPath", destPathFile);
            var setupFileHash =
              Globals.GetPrivateProfileString(section, "SetupFileHash", destPathFile);
            var uninstallPreVersion =
              Globals.GetPrivateProfileString(section, "UninstallPreVersion", destPathFile);
            var uninstallMethod =
              Globals.GetPrivateProfileString(section, "UninstallMethod", destPathFile);
            var uninstallParam =
              Globals.GetPrivateProfileString(section, "UninstallParam", destPathFile);
            var rebootYn = Globals.GetPrivateProfileString(section, "RebootYn", destPathFile);
            var openUrl =
              Globals.GetPrivateProfileString(section, "OpenUrl", destPathFile);
            var hdcType = Globals.GetPrivateProfileString(section, "HDCType", destPathFile);
            var param = Globals.GetPrivateProfileString(section, "Param", destPathFile);
            // The setup file name is the text after the last slash of DownloadPath, e.g.
            // dir/sub/setup.msi gives setup.msi; it names the local download and the copy made for
            // some EXE entries.
            var fileName = Path.GetFileName(downloadPath.Split('/').Last());

            // VerionCheckStatus, InstalledStatus and FullSetupPath are left unset here; the check
            // and install steps fill them in.
            programsInfo.Add(new ProgramInfo()
            {
              Name = name,
              VersionCheckMethod = versionCheckMethod,
              SetupFileType = setupFileType,
              ExtraData = extraData,
              Version = version,
              OSVersion = osVersion,
              Description = description,
              DownloadPath = downloadPath,
              SetupFileHash = setupFileHash,
              UninstallPreVersion = uninstallPreVersion,
              UninstallMethod = uninstallMethod,
              UninstallParam = uninstallParam,
              RebootYn = rebootYn,
              OpenUrl = openUrl,
              HDCType = hdcType,
              Param = param,
              FileName = fileName,
            });

            _logger.DebugFormat(CultureInfo.InvariantCulture,
              "Program row number {0}: Name={1}; Version={2}.",
              (i + 1).ToString(CultureInfo.InvariantCulture), name, version);
            _logger.DebugFormat(CultureInfo.InvariantCulture,
              "Get information program row number {0} is successful.",
              (i + 1).ToString(CultureInfo.InvariantCulture));
          }
        }
      }
      catch (Exception ex)
      {
        _logger.Error(ex);
      }
      finally
      {
        _logger.Info("Finish get list programs.");
      }

      return programsInfo;
    }

    /// <summary>
    /// The SHA-256 of a downloaded file, in hexadecimal, as the program list's SetupFileHash gives it
    /// </summary>
    private static string GetFileHash(string path)
    {
      // Hashes the file as a stream and renders each byte as two lowercase hex digits, giving a
      // 64-character string in the form compared with SetupFileHash.
      using (var sha = System.Security.Cryptography.SHA256.Create())
      using (var stream = File.OpenRead(path))
      {
        return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
      }
    }

    /// <summary>
    /// Check Progam Version Exe
    /// </summary>
    private bool CheckProgramVersionExe(string extraData, string lastVer, ref int installStatus)
    {
      // Lowercasing lets the special names below match in any case; the fallback branch passes the
      // lowercased text to CheckVersionSystem, which compares ignoring case anyway.
      extraData = extraData.ToLower(CultureInfo.InvariantCulture);
      if (extraData == "svpnbroker")
      {
        const string subKeyName = @"SOFTWARE\Quavilor Networks\SmartAgent";
        const string keyName = @"Version";
        // Any non-empty registry version marks the program installed, and IsLatestVersion then
        // decides whether it is current.
        var currVer = Globals.RegistryLocalMachine(subKeyName, keyName);
        if (!string.IsNullOrEmpty(currVer))
          installStatus = 1;
        return Globals.IsLatestVersion(currVer, lastVer);
      }
      else if (extraData == "bigipedgeclient" || extraData == "f5vpnapi" || extraData == "apm")
      {
        // Each of these three names maps to one fixed executable path, and the installed version
        // is that file's FileVersion.
        var fpath = string.Empty;

        if (extraData == "bigipedgeclient")
        {
          fpath = @"C:\Program Files (x86)\F5 VPN\f5fpclientW.exe";
        }
        else if (extraData == "f5vpnapi")
        {
          fpath = @"C:\ProgramData\Quavilor Networks\f5vpnapi.exe";
        }
        else if (extraData == "apm")
        {
          fpath = @"C:\ProgramData\Quavilor Networks\apm.exe";
        }

        // A missing file falls through to return false with installStatus unchanged.
        if (File.Exists(fpath))
        {
          installStatus = 1;
          var fvi = FileVersionInfo.GetVersionInfo(fpath);
          return Globals.IsLatestVersion(fvi.FileVersion, lastVer);
        }
      }
      else
      {
        // Any other ExtraData is treated as an uninstall-list display name or product code.
        return CheckVersionSystem(extraData, lastVer, ref installStatus);
      }

      return false;
    }

    /// <summary>
    /// Check Progam Version LORREVEXClient
    /// </summary>
    private bool CheckProgramVersionLORREVEXClient(string lastVersion, ref int installStatus)
    {
      // An absent or empty value under this WOW6432Node path means not installed, and the method
      // returns false.
      const string subKeyName = @"SOFTWARE\WOW6432Node\Quavilor SDS\LORREVEX";
      const string keyName = @"Version";
      var currVersion = Globals.RegistryLocalMachine(subKeyName, keyName);
      if (!string.IsNullOrEmpty(currVersion))
      {
        installStatus = 1;
        return Globals.IsLatestVersion(currVersion, lastVersion);
      }

      return false;
    }

    /// <summary>
    /// Scans every subkey of the machine uninstall list and stops at the first whose DisplayName or
    /// key name equals productCode, ignoring case; entries lacking DisplayName or DisplayVersion
    /// are skipped. Key names are compared too because Windows Installer registers products under
    /// their braced product code. A match sets installStatus to 1 and returns IsLatestVersion of
    /// its DisplayVersion; no match returns false and leaves installStatus alone.
    /// </summary>
    private bool CheckVersionSystem(string productCode, string lastVersion, ref int installStatus)
    {
      const string subKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
      using (var keyLocalMachine = Registry.LocalMachine.OpenSubKey(subKeyName))
      if (keyLocalMachine != null)
      {
        string[] ids = keyLocalMachine.GetSubKeyNames();
        foreach (var id in ids)
        {
          using (var key = keyLocalMachine.OpenSubKey(id))
          if (key != null && key.GetValue("DisplayName") != null && key.GetValue("DisplayVersion") != null)
          {
            var dispName = key.GetValue("DisplayName").ToString();
            var dispVersion = key.GetValue("DisplayVersion").ToString();

            if (string.Equals(dispName, productCode, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(id, productCode, StringComparison.CurrentCultureIgnoreCase))
            {
              installStatus = 1;
              return Globals.IsLatestVersion(dispVersion, lastVersion);
            }
          }
        }
      }

      return false;
    }

    /// <summary>
    /// installStatus is set to 1 up front and reset to 0 only when none of the four framework keys
    /// passes. The keys are tried from 4.x down to 2.0, and the first one that passes wins; only
    /// the major and minor parts of lastVersion are compared.
    /// </summary>
    private bool CheckProgramVersionDotNet(string lastVersion, ref int installStatus)
    {
      var lastMjr = 0;
      var lastMnr = 0;
      var lastRvn = 0;

      installStatus = 1;
      Globals.StringToVersionNumber(lastVersion, ref lastMjr, ref lastMnr, ref lastRvn);
      var svc46 = (string)Registry.LocalMachine
        .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client", false)
        ?.GetValue("Version");
      if (CheckVersionDotNet(svc46, lastMjr, lastMnr, 4, 0))
        return true;

      var svc30 = (string)Registry.LocalMachine
        .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.0", false)
        ?.GetValue("Version");
      if (CheckVersionDotNet(svc30, lastMjr, lastMnr, 3, 0))
        return true;

      var svc35 = (string)Registry.LocalMachine
        .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", false)
        ?.GetValue("Version");
      if (CheckVersionDotNet(svc35, lastMjr, lastMnr, 3, 5))
        return true;

      var svc20 = (string)Registry.LocalMachine
        .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727", false)
        ?.GetValue("Version");
      if (CheckVersionDotNet(svc20, lastMjr, lastMnr, 2, 0))
        return true;

      installStatus = 0;
      return false;
    }

    /// <summary>
    /// The installed version string only has to be present; its contents are not compared. Any
    /// requested major below curMajor passes. For the 3.5 key a requested minor up to 5 passes; for
    /// the others it must equal curMinor. Example: requested 3.5 fails at 4.0 when that key is
    /// absent, fails at 3.0 (5 != 0) and passes at 3.5 (5 &lt;= 5).
    /// </summary>
    private bool CheckVersionDotNet(string version, int lastMajor, int lastMinor, int curMajor, int curMinor)
    {
      if (!string.IsNullOrEmpty(version))
        if (curMinor == 5)
          return lastMajor < curMajor || lastMajor == curMajor && lastMinor <= curMinor;
        else
          return lastMajor < curMajor || lastMajor == curMajor && lastMinor == curMinor;

      return false;
    }

    /// <summary>
    /// Treats any non-blank output from Get-AppxPackage as installed and current; no package
    /// version is compared.
    /// </summary>
    private bool CheckProgramVersionAppx(ref int installStatus)
    {
      _logger.Debug("CheckProgramVersion_Appx ==> powershell Get-AppxPackage F5Networks.vpn.client");

      using (var p = new Process())
      {
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.CreateNoWindow = true;
        p.StartInfo.RedirectStandardOutput = true;
        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        p.StartInfo.FileName = "powershell.exe";
        p.StartInfo.Arguments = "Get-AppxPackage F5Networks.vpn.client";

        p.Start();
        // Standard output is read to the end before WaitForExit, so the child cannot block on a
        // full output pipe while this side waits for it to exit.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (output.Trim().Length == 0)
        {
          _logger.Debug("CheckProgramVersion_Appx ==> NOT INSTALLED");
          return false;
        }

        _logger.InfoFormat(CultureInfo.InvariantCulture, "CheckProgramVersion_Appx ==> INSTALLED {0}",
          output.Trim().Length);
        installStatus = 1;
        return true;
      }
    }

    /// <summary>
    /// Compares build numbers as integers: current 1205 and latest 1200 gives 1200 &lt;= 1205, so
    /// true. A non-numeric value makes Convert.ToInt32 throw, which CheckVersionAllProgram logs for
    /// that program. A failed native call or an empty value returns false without touching
    /// installStatus.
    /// </summary>
    public bool CheckProgramVersionNasca(string strLatestBuildNo, ref int installStatus)
    {
      // Buffer with capacity 120 into which the native call writes the current build number.
      var strBuiltNo = new StringBuilder(120);

      if (SVPNAPI.IFFunc001(strBuiltNo))
      {
        var strCurrentBuildNo = strBuiltNo.ToString();

        if (!string.IsNullOrEmpty(strCurrentBuildNo) && !string.IsNullOrEmpty(strLatestBuildNo))
        {
          _logger.DebugFormat(CultureInfo.InvariantCulture,
            "CheckProgramVersionNasca current BuildNo:{0}, LastBuildNo:{1}", strCurrentBuildNo,
            strLatestBuildNo);
          installStatus = 1;
          var currentBuildNo = Convert.ToInt32(strCurrentBuildNo, CultureInfo.InvariantCulture);
          return Convert.ToInt32(strLatestBuildNo, CultureInfo.InvariantCulture) <= currentBuildNo;
        }
      }

      return false;
    }

    /// <summary>
    /// Opens the Windows Installer UpgradeCodes key named by the packed form of the upgrade code
    /// from Globals.GetTransformedGuid. Its first non-empty value name is the packed product code,
    /// which GetOriginalGuid unpacks. A missing key returns an empty string, and a key with no
    /// usable value names also yields an empty string, passed through GetOriginalGuid unchanged.
    /// </summary>
    private string GetProductCodeFromUpgradeCode(string strUpgradeCode)
    {
      var strProductCode = "";
      var strTransformedGuid = Globals.GetTransformedGuid(strUpgradeCode);
      var hk = Registry.LocalMachine.OpenSubKey(
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\" + strTransformedGuid);

      if (hk != null)
      {
        var ids = hk.GetValueNames();
        foreach (var strID in ids)
        {
          if (!string.IsNullOrEmpty(strID))
          {
            strProductCode = strID;
            break;
          }
        }

        return GetOriginalGuid(strProductCode);
      }

      return string.Empty;
    }

    /// <summary>
    /// Reverses the installer's packing: the first three groups (8, 4 and 4 characters) are read
    /// back to front, and the last 16 characters are read in swapped pairs. Example:
    /// 0123456789ABCDEF0123456789ABCDEF becomes {76543210-BA98-FEDC-1032-547698BADCFE}. Input
    /// shorter than 32 characters, including an empty string, is returned unchanged, and characters
    /// past the 32nd are ignored.
    /// </summary>
    private string GetOriginalGuid(string sTransformedGuid)
    {
      if (sTransformedGuid.Length < 32)
      {
        return sTransformedGuid;
      }

      var sReturn = "{";
      var ch = sTransformedGuid.ToCharArray();

      for (var i = 7; i >= 0; i--)
      {
        sReturn += ch[i];
      }

      sReturn += "-";

      for (var i = 11; i >= 8; i--)
      {
        sReturn += ch[i];
      }

      sReturn += "-";

      for (var i = 15; i >= 12; i--)
      {
        sReturn += ch[i];
      }

      sReturn += "-";

      for (var i = 16; i < 20; i += 2)
      {
        sReturn += ch[i + 1];
        sReturn += ch[i];
      }

      sReturn += "-";

      for (var i = 20; i < 32; i += 2)
      {
        sReturn += ch[i + 1];
        sReturn += ch[i];
      }

      sReturn += "}";

      return sReturn;
    }

    /// <summary>
    /// Kills any process named after the program first. For two ExtraData values the download is a
    /// plain executable, copied into a fixed folder as ExtraData plus .exe; CheckProgramVersionExe
    /// reads the version back from that same path. Any other file is launched as a setup with the
    /// runas verb to request elevation, and the method returns without waiting for the setup to
    /// finish. Exceptions are logged, not rethrown.
    /// </summary>
    public void StartProgramInstallExe(ProgramInfo pInfo)
    {
      try
      {
        Globals.KillProcess(pInfo.Name);

        var extraData = pInfo.ExtraData.ToLower(CultureInfo.InvariantCulture);
        if (extraData == "f5vpnapi" || extraData == "apm")
        {
          var exeDestFolder = @"C:\ProgramData\Quavilor Networks";
          if (!Directory.Exists(exeDestFolder))
          {
            Directory.CreateDirectory(exeDestFolder);
          }

          var sourcePath = _downloadPath + pInfo.FileName;
          var destPath = string.Format(CultureInfo.InvariantCulture,
            "{0}\\{1}.exe", exeDestFolder, pInfo.ExtraData);

          _logger.DebugFormat(CultureInfo.InvariantCulture,
            "Copy file: {0} to {1}", sourcePath, destPath);
          File.Copy(sourcePath, destPath, true);
        }
        else
        {
          // Processes tied to these two entries are killed before their setup runs, followed by a
          // 500 ms pause to give them time to exit.
          if (extraData == "bigipedgeclient" || extraData == "svpnbroker")
          {
            if (extraData == "bigipedgeclient")
            {
              Globals.KillProcess("f5fpclientW");
            }
            else
            {
              var strBrokers = new List<string>();
              strBrokers.Add("LORREVEXAdminBroker");
              strBrokers.Add("LORREVEXElevation");
              strBrokers.Add("LORREVEXNormalBroker");
              strBrokers.Add("LORREVEXRequest");
              foreach (var process in strBrokers)
              {
                Globals.KillProcess(process);
              }
            }

            Thread.Sleep(500);
          }

          _logger.InfoFormat(CultureInfo.InvariantCulture,
            "Start install program: {0}", pInfo.Name);
          // When the file name contains this text, Param is overwritten with a fixed feature list,
          // replacing any Param read from the INI.
          if (pInfo.FileName.Contains("SECVPNCitrix"))
          {
            pInfo.Param = "ADDLOCAL=ReceiverInside,ICA_Client,SSON,WebHelper,AM,SELFSERVICE,DesktopViewer,Flash,Vd3d";
          }

          _logger.InfoFormat("Start install program: {0}", pInfo.Name);
          using (var process = new Process())
          {
            process.StartInfo.FileName = pInfo.FullSetupPath;
            if (!string.IsNullOrEmpty(pInfo.Param))
            {
              process.StartInfo.Arguments = pInfo.Param;
            }

            process.StartInfo.Verb = "runas";
            process.Start();
          }
        }
      }
      catch (Exception ex)
      {
        _logger.Error(ex);
      }
    }

    /// <summary>
    /// Builds an msiexec-style command: /i with the quoted setup path, and /q for no user
    /// interface; how it runs and whether it waits is up to Globals.ExecMsi.
    /// </summary>
    private void StartProgramInstallMsi(ProgramInfo pInfo)
    {
      Globals.ExecMsi(
        string.Format(CultureInfo.InvariantCulture, "/i \"{0}\" /q", pInfo.FullSetupPath));
    }

    /// <summary>
    /// Wraps the path in a PowerShell single-quoted string, doubling embedded single quotes, e.g.
    /// C:\a'b.appx becomes 'C:\a''b.appx'.
    /// </summary>
    private void StartProgramInstallAppx(ProgramInfo pInfo)
    {
      Globals.ExecPowerShell(
        string.Format(CultureInfo.InvariantCulture, "Add-AppxPackage -Path '{0}'",
          pInfo.FullSetupPath?.Replace("'", "''")), true);
    }

    private void DoAfterCitrixInstall()
    {
      var installStatus = 0;
      // ReSharper disable once StringLiteralTypo
      var productCode = GetProductCodeFromUpgradeCode("{E6F7DF6E-047F-4FAB-A06B-EA79D1EC64AC}");
      if (CheckVersionSystem(productCode, "0.0.0.1", ref installStatus))
        UnInstallFromControlPanel(productCode, "");

      // ReSharper disable once StringLiteralTypo
      productCode = GetProductCodeFromUpgradeCode("{8EA3A4C7-8162-40E4-91C1-196DB561FFC6}");
      if (CheckVersionSystem(productCode, "0.0.0.1", ref installStatus))
        UnInstallFromControlPanel(productCode, "");

      SVPNAPI.DoAfterCitrixInstall();
    }

    /// <summary>
    /// Reads UninstallString from the product's uninstall key, lowercases it, and for msiexec
    /// commands rewrites it as a passive uninstall before handing it to Globals.ExecCmd. Example:
    /// MsiExec.exe /I{code} becomes " msiexec.exe /passive /X {code}". An empty strVersion accepts
    /// any installed version. Exceptions are logged and rethrown, so they reach the caller.
    /// </summary>
    private void UnInstallFromControlPanel(string strProductCode, string strVersion)
    {
      try
      {
        var strParam = "";
        const string strSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        var strProductKey = strSubKey + strProductCode;

        var hk = Registry.LocalMachine.OpenSubKey(strProductKey);
        if (hk != null)
        {
          var strCurrentVersion = hk.GetValue("DisplayVersion")?.ToString();
          if ((strVersion == strCurrentVersion || string.IsNullOrEmpty(strVersion)) && hk.GetValue("UninstallString") != null)
          {
            var strUninstString = hk.GetValue("UninstallString")?.ToString().ToLower(CultureInfo.InvariantCulture);
            if (strUninstString.Contains("msiexec"))
            {
              // Tokens are copied with a leading space, except that an /i token becomes /passive
              // /X plus its text after the first two characters, and an /x token gets /passive put
              // before it when absent.
              var sepObjects = strUninstString.Split(new[] { ' ' });
              foreach (var str in sepObjects)
              {
                if (str.Contains("/i"))
                {
                  if (!str.Contains("/passive"))
                    strParam += " /passive";
                  if (!str.Contains("/x"))
                    strParam += " /X ";
                  strParam += str.Substring(2);
                }
                else if (str.Contains("/x"))
                {
                  if (!str.Contains("/passive"))
                    strParam += " /passive ";
                  strParam += str;
                }
                else
                {
                  strParam += ' ' + str;
                }
              }
            }
            else
            {
              // Uninstall strings that are not msiexec commands are run as they stand, but
              // lowercased.
              strParam = strUninstString;
            }

            Globals.ExecCmd(strParam, true);
          }

          hk.Close();
        }
      }
      catch (Exception ex)
      {
        _logger.Error(ex.Message + Environment.NewLine + ex.Source);
        throw;
      }
    }

    /// <summary>
    /// Reads the version from the current user's hive, where the key's presence alone marks the
    /// program installed. The result is forced to false when the broker executable is missing from
    /// its fixed path, even if the registry version is current.
    /// </summary>
    private bool CheckProgramVersionSBCBroker(string strLastVer, ref int installStatus)
    {
      var strCurrentVer = "";
      var hk = Registry.CurrentUser.OpenSubKey(@"Software\Quavilor SDS\SBCBroker");
      if (hk != null)
      {
        installStatus = 1;
        strCurrentVer = hk.GetValue("Version")?.ToString();
      }

      var isLatestVer = Globals.IsLatestVersion(strCurrentVer, strLastVer);
      if (!File.Exists(@"C:\Program Files (x86)\Samsung SDS\SBCBroker\SBCAdminBroker.exe"))
      {
        isLatestVer = false;
      }

      return isLatestVer;
    }

    /// <summary>
    /// Returns at once unless removal was requested with Y or y and the check step found the
    /// program installed. UninstallMethod decides how UninstallParam is used: as an uninstall-list
    /// product code, as an upgrade code to resolve first, as a full command line, as arguments to
    /// the downloaded setup, or for the UnInstallCitrix sequence. An unmatched method removes
    /// nothing but still reaches the reboot prompt.
    /// </summary>
    private void UnInstallProgram(ProgramInfo pInfo)
    {
      if (pInfo == null || ((pInfo.UninstallPreVersion != "Y" && pInfo.UninstallPreVersion != "y") ||
                            pInfo.InstalledStatus == 0))
      {
        return;
      }

      _logger.InfoFormat("{0}, UninstallMethod=[{1}]", pInfo.Name, pInfo.UninstallMethod);
      var strUnInstallMethod = pInfo.UninstallMethod;
      _logger.InfoFormat("{0} UnInstall Processing...", pInfo.Name);
      if (strUnInstallMethod == Constants.UNINSTALL_SYSTEM)
      {
        UnInstallFromControlPanel(pInfo.UninstallParam, "");
      }
      else if (strUnInstallMethod == Constants.UNINSTALL_SYSTEM2)
      {
        var strProductCode = GetProductCodeFromUpgradeCode(pInfo.UninstallParam);
        UnInstallFromControlPanel(strProductCode, "");
      }
      else if (strUnInstallMethod == Constants.UNINSTALL_CMD)
      {
        UnInstallFromUninstallString(pInfo.UninstallParam);
      }
      else if (strUnInstallMethod == Constants.UNINSTALL_SETUP)
      {
        Globals.ExecuteExe(pInfo.FullSetupPath, pInfo.UninstallParam);
      }
      else if (strUnInstallMethod == Constants.UNINSTALL_CITRIX)
      {
        UnInstallCitrix(pInfo.FullSetupPath, pInfo.UninstallParam);
      }

      _logger.InfoFormat("{0} UnInstall complete", pInfo.Name);
      // With RebootYn Y or y, a non-empty OpenUrl is stored under the user's RunOnce key so
      // Windows runs it once at the next logon; the user is then asked to restart, and OK restarts
      // immediately with no delay.
      if (pInfo.RebootYn == "Y" || pInfo.RebootYn == "y")
      {
        _logger.Info("System Rebooting...");
        if (!string.IsNullOrEmpty(pInfo.OpenUrl))
        {
          _logger.InfoFormat("Rebooting and OPEN URL=[{0}]", pInfo.OpenUrl);
          using (var hk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true))
          {
            if (hk != null)
            {
              var strExePath = @"C:\Program Files\Internet Explorer\iexplore.exe";
              // A 64-bit process gets the (x86) browser path, any other process the path without
              // it.
              if (Environment.Is64BitProcess)
              {
                strExePath = @"C:\Program Files (x86)\Internet Explorer\iexplore.exe";
              }

              var value = string.Format(CultureInfo.InvariantCulture,
                "\"{0}\" {1} ", strExePath,
                pInfo.OpenUrl);
              hk.SetValue("VDIReOpenUrl", value);
            }
          }
        }

        if (MessageBox.Show(string.Format(CultureInfo.InvariantCulture,
              "UnInstalling {0} completed.\nYou must restart your computer to apply these changes.\nBefore restarting, save any open files and close all programs",
              pInfo.Name),
              ResourceStrings.MelriVia_Caption(),
              MessageBoxButtons.OKCancel) == DialogResult.OK)
        {
          Process.Start("shutdown.exe", "-r -t 0");
        }
      }
    }

    /// <summary>
    /// Runs the downloaded setup with strParam, removes one fixed MSI product when the uninstall
    /// list shows it, then deletes three leftover files from the client folder under the
    /// program-files root from Constants chosen by OS bitness. Errors are logged and swallowed.
    /// </summary>
    private void UnInstallCitrix(string strExeFilePath, string strParam)
    {
      try
      {
        Globals.ExecuteExe(strExeFilePath, strParam);
        var iRet = 0;
        // ReSharper disable once StringLiteralTypo
        var productCode = "{B124E6D3-91B4-4E3C-AD03-BA959B223537}";
        if (CheckVersionSystem(productCode, "0.0.0.1", ref iRet))
        {
          _logger.Info("ICAWebWrapper Uninstall(MsiExec.exe /passive /X{B124E6D3-91B4-4E3C-AD03-BA959B223537})");
          UnInstallFromUninstallString("MsiExec.exe /passive /X{B124E6D3-91B4-4E3C-AD03-BA959B223537}");
        }

        var sProgramRoot = Environment.Is64BitOperatingSystem ? Constants.PROGRAM_FILES_X86_PATH : Constants.PROGRAM_FILES_PATH;
        var strCitrixPath = string.Format(CultureInfo.InvariantCulture,
          "{0}\\Citrix\\ICA Client", sProgramRoot);
        var path = string.Format(CultureInfo.InvariantCulture,
          "{0}\\DesktopViewer.dll", strCitrixPath);
        if (File.Exists(path))
          File.Delete(path);

        path = string.Format(CultureInfo.InvariantCulture, "{0}\\vdnsds01.dll",
          strCitrixPath);
        if (File.Exists(path))
          File.Delete(path);

        path = string.Format(CultureInfo.InvariantCulture, "{0}\\wfica32.exe",
          strCitrixPath);
        // The process is killed before its executable is deleted, because Windows will not delete
        // the file of a running executable.
        Globals.KillProcess("wfica32");
        if (File.Exists(path))
          File.Delete(path);
      }
      catch (Exception ex)
      {
        _logger.Error(ex);
      }
    }

    /// <summary>
    /// Splits at the first space into executable and arguments: MsiExec.exe /passive /X{code} gives
    /// MsiExec.exe and /passive /X{code}. With no space, IndexOf returns -1, so the arguments
    /// become the whole string.
    /// </summary>
    private void UnInstallFromUninstallString(string strUninstallString)
    {
      var path = strUninstallString.Split(new[] { ' ' })[0];
      var strParam =
        strUninstallString.Substring(
          strUninstallString.IndexOf(" ", StringComparison.OrdinalIgnoreCase) + 1);
      Globals.ExecuteExe(path, strParam);
    }
    

    /// <summary>
    /// Starts the executable whose path is stored as ExePath under the current user's key; a
    /// missing key or an empty path is only logged.
    /// </summary>
    public void RunWatchMan()
    {
      using (var hk = Registry.CurrentUser.OpenSubKey(@"Software\Quavilor SDS\SECVPNWatchMan"))
      {
        if (hk != null)
        {
          var strPath = hk.GetValue("ExePath")?.ToString();
          if (!string.IsNullOrEmpty(strPath))
          {
            _logger.InfoFormat("RunWatchMan ==> Path = [{0}]", strPath);
            Globals.ExecuteExe(strPath, "");
          }
          else
          {
            _logger.Info("RunWatchMan ==> Path is empty");
          }
        }
        else
        {
          _logger.Info("RunWatchMan ==> key('HKEY_CURRENT_USER/.../SECVPNWatchMan') is empty");
        }
      }
    }
    
    /// <summary>
    /// Applies the same change to three registry paths from Constants: InternalWindowState is set
    /// to Maximized and the stored SessionSizeHeight and SessionSizeWidth values are deleted.
    /// </summary>
    public void SetRegStringValue()
    {
      Globals.SetRegStringValue(Constants.REG_PATH_SECSBC03,
        "InternalWindowState", "Maximized");
      Globals.DeleteRegField(Constants.REG_PATH_SECSBC03,
        "SessionSizeHeight");
      Globals.DeleteRegField(Constants.REG_PATH_SECSBC03,
        "SessionSizeWidth");

      Globals.SetRegStringValue(Constants.REG_PATH_SECSBC12,
        "InternalWindowState", "Maximized");
      Globals.DeleteRegField(Constants.REG_PATH_SECSBC12,
        "SessionSizeHeight");
      Globals.DeleteRegField(Constants.REG_PATH_SECSBC12,
        "SessionSizeWidth");

      Globals.SetRegStringValue(Constants.REG_PATH_SECTEST,
        "InternalWindowState", "Maximized");
      Globals.DeleteRegField(Constants.REG_PATH_SECTEST,
        "SessionSizeHeight");
      Globals.DeleteRegField(Constants.REG_PATH_SECTEST,
        "SessionSizeWidth");
    }

    /// <summary>
    /// Turns strProgId into a CLSID, accepting either a ProgID or a CLSID string, then finds the
    /// server file registered for it and compares that file's version. Four paths are tried in
    /// order, WOW6432Node first and in-process before local server, and only the first key that
    /// exists is used. Any exception is logged and reported as false.
    /// </summary>
    public bool CheckVersionActiveX(string strProgId, string strLastVersion, ref int installStatus)
    {
      try
      {
        Guid guid;
        var iRetCLSID = SVPNAPI.CLSIDFromProgID(strProgId, out guid);
        // The CLSID-string conversion runs only when the ProgID lookup fails; the method gives up
        // only when both fail.
        if (iRetCLSID != 0 && SVPNAPI.CLSIDFromString(strProgId, out guid) != 0)
        {
          _logger.DebugFormat(CultureInfo.InvariantCulture,
            "CheckVersionActiveX ==> ProgID {0} ¦ CLSID not found.", strProgId);
          return false;
        }

        var strClsId = SVPNAPI.StringFromCLSID(guid);
        if (string.IsNullOrEmpty(strClsId))
        {
          _logger.DebugFormat(
            CultureInfo.InvariantCulture,
            "CheckVersionActiveX ==> StringFromCLSID('{0}', ...) is failed...", strProgId);
          return false;
        }

        var rootKeys = new[]
        {
          string.Format(CultureInfo.InvariantCulture,
            @"Wow6432Node\CLSID\{0}\InprocServer32", strClsId),
          string.Format(CultureInfo.InvariantCulture, @"Wow6432Node\CLSID\{0}\LocalServer32",
            strClsId),
          string.Format(CultureInfo.InvariantCulture, @"CLSID\{0}\InprocServer32", strClsId),
          string.Format(CultureInfo.InvariantCulture, @"CLSID\{0}\LocalServer32", strClsId)
        };
        var getSubKeyValue = false;
        var strExeFilePath = string.Empty;

        foreach (var subKey in rootKeys)
        {
          using (var hkeyTemp = Registry.ClassesRoot.OpenSubKey(subKey))
          {
            if (hkeyTemp == null)
            {
              continue;
            }

            // Records that a key was found even when its default value is missing, in which case
            // the path stays empty.
            getSubKeyValue = true;
            var value = hkeyTemp.GetValue("");
            if (value != null)
            {
              installStatus = 1;
              strExeFilePath = (string)value;
              // Anything after the first .exe, such as switches, is cut off: C:\x\app.exe
              // /automation becomes C:\x\app.exe; paths without .exe, such as DLLs, are kept
              // whole.
              var exePos = strExeFilePath.ToLower(CultureInfo.InvariantCulture).IndexOf(".exe",
                StringComparison.Ordinal);
              if (exePos >= 0)
                strExeFilePath = strExeFilePath.Substring(0, exePos + 4);

              _logger.InfoFormat(CultureInfo.InvariantCulture,
                "CheckVersionActiveX ==> Registry: Subkey [{0}]'s values [{1}].", subKey,
                strExeFilePath);
            }
            else
            {
              _logger.DebugFormat(CultureInfo.InvariantCulture,
                "CheckVersionActiveX ==> Registry funtion [GetValue] calling is failed.");
            }

            break;
          }
        }

        if (getSubKeyValue == false)
        {
          _logger.DebugFormat(CultureInfo.InvariantCulture,
            "CheckVersionActiveX ==> Registry funtion [OpenSubKey] calling is failed.");
          return false;
        }

        // A file without version information leaves currentVersion empty, and IsLatestVersion
        // judges that empty string.
        var fileInfo = FileVersionInfo.GetVersionInfo(strExeFilePath);
        var currentVersion = "";
        if (fileInfo?.FileVersion != null)
          currentVersion = fileInfo.FileVersion;

        return Globals.IsLatestVersion(currentVersion, strLastVersion);
      }
      catch (Exception ex)
      {
        _logger.ErrorFormat(CultureInfo.InvariantCulture,
          "CheckVersionActiveX ==> Error exception: {0}", ex);
      }

      return false;
    }
  }
}
