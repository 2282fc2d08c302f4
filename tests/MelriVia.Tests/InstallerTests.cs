using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using MelriVia.Services;
using Xunit;
using static MelriVia.Tests.TestSupport;

namespace MelriVia.Tests
{
    /// <summary>
    /// InstallerAutorun as installutil runs it, its dialog answered through its own window.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Both the constructor and IsTrusted look for this certificate.
        /// </summary>
        private readonly X509Certificate2 _certificate = CertHelper.GetCert();

        public InstallerTests()
        {
            // Each test starts with the certificate untrusted, whatever an earlier run left.
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // Removing a certificate the store lacks is not an error, so this also works on a
                // first run.
                store.Remove(_certificate);
            }
        }

        [Fact]
        public void InstallWithOkTrustsTheCertificateAndUninstallRemovesIt()
        {
            var log = NewCommandLog();

            AnswerDialog(DialogResult.OK, () => new InstallerAutorun().Install(new Hashtable()));

            Assert.True(IsTrusted());
            // Trusting the certificate must be followed by a policy refresh, which the command log
            // records.
            Assert.Contains("cmd.exe /c gpupdate /force", ReadCommandLog(log));

            // Uninstall shows no dialog, so it is not wrapped in AnswerDialog.
            new Uninstaller().Uninstall(new Hashtable());

            Assert.False(IsTrusted());
            Assert.Contains("cmd.exe /c reg delete HKEY_LOCAL_MACHINE", ReadCommandLog(log));
        }

        [Fact]
        public void InstallWithCancelThrowsAndAddsNothing()
        {
            var log = NewCommandLog();

            // Cancel must throw before anything runs: the store stays untrusted and the command
            // log stays empty.
            Assert.Throws<InstallException>(() => AnswerDialog(DialogResult.Cancel, () => new InstallerAutorun().Install(new Hashtable())));

            Assert.False(IsTrusted());
            Assert.Equal(string.Empty, ReadCommandLog(log));
        }

        [Fact]
        public void InstallWithoutThePfxThrowsCertificateNotFound()
        {
            var pfx = Path.Combine(Path.GetDirectoryName(typeof(InstallerAutorun).Assembly.Location), "melrivia.pfx");
            // Moved aside and restored in finally, so later tests still find the file.
            File.Move(pfx, pfx + ".away");
            try
            {
                var error = Assert.Throws<InstallException>(() => AnswerDialog(DialogResult.OK, () => new InstallerAutorun().Install(new Hashtable())));
                Assert.Contains("Certificate not found", error.Message);
            }
            finally
            {
                File.Move(pfx + ".away", pfx);
            }
        }

        /// <summary>
        /// Runs the uninstall's steps as installutil does; Mono's Installer.Uninstall leaves them to installutil.
        /// </summary>
        private sealed class Uninstaller : InstallerAutorun
        {
            public override void Uninstall(IDictionary savedState)
            {
                // Only these two events run. The test expects them to remove the certificate and
                // delete the registry entries.
                OnBeforeUninstall(savedState);
                OnAfterUninstall(savedState);
            }
        }

        private bool IsTrusted()
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // Matched by thumbprint, because the store returns its own copies. validOnly is
                // false, so an unverified chain still counts.
                return store.Certificates.Find(X509FindType.FindByThumbprint, _certificate.Thumbprint, false).Count > 0;
            }
        }

        /// <summary>Runs the action and presses the dialog's button, as a user does, once the dialog is open.</summary>
        private static void AnswerDialog(DialogResult answer, Action action)
        {
            // A Forms timer ticks through the message loop that the modal dialog runs while
            // action() blocks, so the click lands inside the dialog. It keeps ticking every 200 ms
            // until disposed.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    var button = Application.OpenForms.Cast<Form>()
                        .SelectMany(form => form.Controls.OfType<Button>())
                        .FirstOrDefault(b => b.DialogResult == answer || b.Text == answer.ToString());
                    button?.PerformClick();
                };
                timer.Start();
                action();
            }
        }
    }
}
