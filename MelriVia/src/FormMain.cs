namespace MelriVia
{
    using System;
    using System.Drawing;
    using System.Globalization;
    using System.Net;
    using System.Windows.Forms;
    using log4net;
    using MelriVia.Properties;
    using MelriVia.Services;
    using WebSocketSharp.Server;

    /// <summary>
    /// The hidden tray window: the tray icon and the secure WebSocket server that the pages talk to.
    /// </summary>
    public class FormMain : Form
    {
        /// <summary>The port of wss://localhost that the pages connect to.</summary>
        public const int Port = 33911;

        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly NotifyIcon _notifyIcon;
        private WebSocketServer _server;

        public FormMain()
        {
            Text = Resources.AppTitle;
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;

            var menu = new ContextMenuStrip();
            menu.Items.Add("Exit", null, (sender, e) => Close());
            _notifyIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = Resources.AppTitle,
                BalloonTipTitle = Resources.AppTitle,
                ContextMenuStrip = menu,
                Visible = true
            };
            Globals.NotifyIcon = _notifyIcon;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                _server = new WebSocketServer(IPAddress.Loopback, Port, true);
                _server.SslConfiguration.ServerCertificate = CertHelper.GetCert();
                _server.AddWebSocketService<WebSocket>("/");
                _server.Start();
                _logger.InfoFormat(CultureInfo.InvariantCulture, "WebSocket server listens on wss://localhost:{0}/", Port);
            }
            catch (Exception ex)
            {
                // Without its socket no page reaches the client. This is also how a second instance ends under
                // Mono, whose other processes all show as mono-sgen to Program.Main's check.
                _logger.Error(ex);
                BeginInvoke(new Action(Close));
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Hide();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _server?.Stop();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            base.OnFormClosed(e);
        }
    }
}
