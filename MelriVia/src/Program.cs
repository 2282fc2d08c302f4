namespace MelriVia
{
    using log4net;
    using MelriVia.Services;
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Reflection;
    using System.Windows.Forms;

    /// <summary> 
    /// Program Application.
    /// </summary>    
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Only 1 instance for running
            if (args == null || args.Length == 0 || args[0] != "update")
            {
                var currentProcess = Process.GetCurrentProcess().ProcessName;
                var processes = Process.GetProcesses();
                var apps = Array.FindAll(processes,
                    (Process p) =>
                    {
                        return (p.ProcessName == currentProcess);
                    });
                if (apps.Length > 1)
                {
                    Environment.Exit(0);
                    return;
                }
            }
            ILog _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
            _logger.Info("\n\n==================== App START ====================");
            _logger.InfoFormat(CultureInfo.InvariantCulture, "Version: {0}", Assembly.GetEntryAssembly().GetName().Version);

            Globals.CleanUpLog();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain());
        }
    }
}
