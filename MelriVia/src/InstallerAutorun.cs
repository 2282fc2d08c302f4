namespace MelriVia
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.Globalization;
    using System.Windows.Forms;
    using MelriVia.Properties;
    using MelriVia.Services;

    [RunInstaller(true)]
    public class InstallerAutorun : Installer
    {
        public InstallerAutorun()
        {
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);
            var mi = System.Reflection.MethodBase.GetCurrentMethod();
            string methodName = mi.ReflectedType.Name + "." + mi.Name;
            try
            {
                var cert = CertHelper.GetCert(true);
                if (cert != null)
                {
                    CertHelper.RemoveCert(cert);
                }

                Globals.ExecCmd(@"reg delete HKEY_LOCAL_MACHINE\SOFTWARE\Classes\melrivia /f", true);

                Globals.ExeUpdatePolicy();
            }
            catch(Exception ex)
            {
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[ERROR] {0} - {1}{2}.", methodName, ex.Message, ex.StackTrace));
            }
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            var mi = System.Reflection.MethodBase.GetCurrentMethod();
            string methodName = mi.ReflectedType.Name + "." + mi.Name;
            try
            {
                foreach (Process p in Process.GetProcessesByName("MelriVia"))
                {
                    p.Kill();
                }
            }
            catch (Exception ex)
            {
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[ERROR] {0} - {1}{2}.", methodName, ex.Message, ex.StackTrace));
            }
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            var mi = System.Reflection.MethodBase.GetCurrentMethod();
            string methodName = mi.ReflectedType.Name + "." + mi.Name;
            try
            {
                var resultShow = MessageBoxTopMost.Show(string.Format(CultureInfo.InvariantCulture, Resources.CloseBrowsers, Environment.NewLine),
                    Resources.AppTitle
                    , MessageBoxButtons.OKCancel
                    , MessageBoxIcon.Warning);
                if (resultShow == DialogResult.OK)
                {
                    var cert = CertHelper.GetCert(true);
                    if (cert != null)
                    {
                        CertHelper.AddCert(cert);
                    }
                    else
                    {
                        throw new InstallException("Certificate not found.\nThe installation has been cancelled!");
                    }
                    CloseAllBrowsers();
                    Globals.ExeUpdatePolicy();                    
                }
                else
                {
                    throw new InstallException(@"The installation has been cancelled!");                    
                }
            }
            catch (Exception ex)
            {
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[ERROR] {0} - {1}{2}.", methodName, ex.Message, ex.StackTrace));
                throw new InstallException(ex.Message + "\nThe installation has been cancelled!");
            }
        }

        private static void CloseAllBrowsers()
        {
            var mi = System.Reflection.MethodBase.GetCurrentMethod();
            string methodName = mi.ReflectedType.Name + "." + mi.Name;
            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.MainWindowTitle != "")
                        {
                            string processName = p.ProcessName.ToLower(CultureInfo.InvariantCulture);
                            if (processName == "iexplore" || processName == "iexplorer"
                                || processName == "msedge" || processName == "chrome" || processName == "firefox")
                            {
                                p.Kill();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[ERROR] {0} - {1}{2}.", methodName, ex.Message, ex.StackTrace));
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.WriteSetupLog(string.Format(CultureInfo.InvariantCulture, "[ERROR] {0} - {1}{2}.", methodName, ex.Message, ex.StackTrace));
            }
        }
    }
}
