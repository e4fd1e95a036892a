/*
 * Runs a Windows Forms installer. It signs the user in, then starts a trial or activates a licence
 * through a licence client built from the shared product constants. It then downloads the plugin
 * package and unpacks it into the per-user AutoCAD plugin bundle folder. Each button click goes to
 * Run, which disables the inputs and awaits the server call, the download and the extraction, each
 * on a worker thread. Progress is shown in the status label docked at the bottom.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Forms;
using MIROREX.Licence;

namespace MIROREX.Setup {
    internal static class Program {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs such as the
        /// message box shown after install.
        /// </summary>
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }

    /// <summary>
    /// One-click installer: sign in with your account, start a trial or activate the licence on this PC,
    /// then download and install the plugin.
    /// </summary>
    public class SetupForm : Form {
        private readonly LicenceClient _lic;
        private readonly TextBox _id = new TextBox();
        private readonly TextBox _pw = new TextBox { UseSystemPasswordChar = true };
        private readonly Button _trial = new Button { Text = "Start 2-day free trial" };
        private readonly Button _activate = new Button { Text = "Install (I have an account)" };
        private readonly Label _status = new Label { AutoSize = false, Dock = DockStyle.Bottom, Height = 46, TextAlign = ContentAlignment.MiddleLeft };

        /// <summary>
        /// Resolves under the current user's roaming application data, so installing needs no
        /// administrator rights and affects only that user.
        /// </summary>
        private static string BundleDir {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Autodesk", "ApplicationPlugins", "MIROREX_PlanTools_NET.bundle");
            }
        }

        public SetupForm() {
            Text = "MIROREX Plan Tools - Setup";
            Width = 460; Height = 300;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Segoe UI", 9.5f);

            // HostApp is set to Setup so the client can tell this installer apart from the plugin
            // running inside AutoCAD.
            _lic = new LicenceClient(LicenceConfig.Code, LicenceConfig.Name, "setup",
                LicenceConfig.Server, LicenceConfig.PublicKey, LicenceConfig.StoreUrl, null) { HostApp = "Setup" };

            Add(new Label { Text = "MIROREX Plan Tools for AutoCAD", Left = 18, Top = 14, Width = 420,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold) });
            Add(new Label { Text = "Sign in with your mirorex.example account to install.", Left = 18, Top = 44, Width = 420 });

            Add(new Label { Text = "Email / ID", Left = 18, Top = 80, Width = 90 });
            _id.Left = 120; _id.Top = 77; _id.Width = 300; Add(_id);
            Add(new Label { Text = "Password", Left = 18, Top = 114, Width = 90 });
            _pw.Left = 120; _pw.Top = 111; _pw.Width = 300; Add(_pw);

            // Run is async void, so the click handler returns at once and the form keeps painting
            // while the work runs.
            _trial.Left = 120; _trial.Top = 150; _trial.Width = 140; _trial.Click += delegate { Run(true); };
            _activate.Left = 270; _activate.Top = 150; _activate.Width = 150; _activate.Click += delegate { Run(false); };
            Add(_trial); Add(_activate);

            var buy = new LinkLabel { Text = "Buy / see plans", Left = 120, Top = 188, Width = 160 };
            buy.Click += delegate { LicenceClient.Open(LicenceConfig.StoreUrl); };
            Add(buy);

            _status.Text = "  Enter your account, then choose a free trial or install.";
            Controls.Add(_status);
        }

        private void Add(Control c) { Controls.Add(c); }

        /// <summary>trial = true starts the 2-day trial; false activates a licence. Either way the plugin
        /// is then downloaded and installed.</summary>
        private async void Run(bool trial) {
            // An ID made only of spaces is refused, but the password is checked for length alone,
            // so a password of spaces passes.
            if (_id.Text.Trim().Length == 0 || _pw.Text.Length == 0) { Say("Please enter your email / ID and password."); return; }
            Busy(true);
            try {
                Say(trial ? "Starting your free trial..." : "Checking your account...");
                // The sign-in call runs on a worker thread, so a slow licensing server does not
                // freeze the window.
                ServerReply r = await Task.Run(delegate { return trial ? _lic.StartTrial(_id.Text, _pw.Text) : _lic.Activate(_id.Text, _pw.Text); });
                // Busy(false) must be called here because the early return skips the call after
                // the try block.
                if (!r.Ok) { Say(r.Message ?? "Could not sign in."); Busy(false); return; }
                Say("Downloading the plugin...");
                string zip = await Task.Run(delegate { return _lic.DownloadUpdate(); });
                Say("Installing...");
                await Task.Run(delegate { Install(zip); });
                Say("Installed. Open AutoCAD, then type CPWALL (or use the MIROREX Plan ribbon tab).");
                MessageBox.Show(this, "MIROREX Plan Tools is installed.\n\nOpen AutoCAD and look for the \"MIROREX Plan\" ribbon tab, or type CPWALL.\n" +
                    (trial ? "Your free trial has started." : "Your licence is active on this PC."), "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            } catch (Exception ex) { Say("Could not install: " + ex.Message); }
            Busy(false);
        }

        /// <summary>Replace the installed bundle with the downloaded package.</summary>
        private static void Install(string zipPath) {
            try { if (Directory.Exists(BundleDir)) Directory.Delete(BundleDir, true); } catch { }
            Directory.CreateDirectory(BundleDir);
            // Each entry overwrites a file left behind when the delete above did not complete, and
            // an entry that would land outside the bundle folder is refused.
            string root = Path.GetFullPath(BundleDir) + Path.DirectorySeparatorChar;
            using (var zip = ZipFile.OpenRead(zipPath))
                foreach (var e in zip.Entries) {
                    string dest = Path.GetFullPath(Path.Combine(root, e.FullName));
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("The package holds a file outside the plugin folder: " + e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Folder entries have an empty Name, as with docs/, so for them only the
                    // directory is created and nothing is extracted.
                    if (e.Name.Length > 0) e.ExtractToFile(dest, true);
                }
            // The downloaded archive is removed only after every entry has been extracted; if
            // deletion fails, the error is ignored.
            try { File.Delete(zipPath); } catch { }
        }

        private void Say(string msg) {
            // The label is set on the UI thread through BeginInvoke when Say is called from
            // another thread.
            if (InvokeRequired) { BeginInvoke(new Action(delegate { _status.Text = "  " + msg; })); return; }
            _status.Text = "  " + msg;
        }

        private void Busy(bool b) {
            // The buy link stays enabled while busy, so the store page can still be opened during
            // an install.
            _id.Enabled = _pw.Enabled = _trial.Enabled = _activate.Enabled = !b;
            Cursor = b ? Cursors.WaitCursor : Cursors.Default;
        }
    }
}
