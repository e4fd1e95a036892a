/*
 * Builds a fixed-size Windows Forms window that lets a user activate, start a trial, refresh,
 * free, import or update a licence through a LicenceClient. Each button handler calls the client,
 * and then Render reads the client's status again. From that status it rewrites the message line
 * and the details panel, and sets which buttons are usable. Server calls go through Run, which
 * disables the form while the call blocks the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace MIROREX.Licence
{
    /// <summary>Drop-in activation + update window.</summary>
    public class LicenceDialog : Form
    {
        private readonly LicenceClient _c;
        private readonly Label _msg = new Label { AutoSize = false, Height = 40, Dock = DockStyle.Top, Padding = new Padding(10, 8, 10, 0), ForeColor = Color.FromArgb(30, 58, 138) };
        private readonly Label _info = new Label { AutoSize = false, Height = 90, Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 0) };
        private readonly TextBox _login = new TextBox { Width = 300 };
        private readonly TextBox _pw = new TextBox { Width = 300, UseSystemPasswordChar = true };
        /// <summary>
        /// The doubled ampersand shows one literal &amp; instead of marking a keyboard mnemonic.
        /// </summary>
        private readonly Button _bLogin = new Button { Text = "Log in && activate this PC", Width = 190, Height = 30 };
        private readonly Button _bTrial = new Button { Text = "Start free trial", Width = 110, Height = 30 };
        private readonly Button _bRenew = new Button { Text = "Renew / Buy", Width = 110, Height = 30 };
        private readonly Button _bRefresh = new Button { Text = "Refresh", Width = 80, Height = 30 };
        private readonly Button _bFree = new Button { Text = "Free this PC", Width = 100, Height = 30 };
        private readonly Button _bImport = new Button { Text = "Import licence file", Width = 130, Height = 30 };
        private readonly Button _bCode = new Button { Text = "Copy device code", Width = 130, Height = 30 };
        /// <summary>
        /// Stays hidden until Render finds an available update.
        /// </summary>
        private readonly Button _bUpdate = new Button { Text = "Update now", Width = 100, Height = 30, Visible = false };

        public LicenceDialog(LicenceClient c, string message = null)
        {
            _c = c;
            Text = c.Name + " -- Licence";
            Width = 460; Height = 456;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            var head = new Label { Text = c.Name + "   v" + c.Version, Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(29, 78, 216), ForeColor = Color.White, Font = new Font(Font.FontFamily, 12, FontStyle.Bold), Padding = new Padding(10, 10, 0, 0) };
            var mid = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(10, 6, 10, 0), FlowDirection = FlowDirection.TopDown, WrapContents = false };
            mid.Controls.Add(new Label { Text = "E-mail, buyer ID (PB...) or mobile", AutoSize = true }); mid.Controls.Add(_login);
            mid.Controls.Add(new Label { Text = "Password", AutoSize = true }); mid.Controls.Add(_pw);
            var row1 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(10, 4, 0, 0) };
            row1.Controls.AddRange(new Control[] { _bLogin, _bTrial, _bRenew });
            var row2 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 76, Padding = new Padding(10, 0, 0, 0) };
            row2.Controls.AddRange(new Control[] { _bRefresh, _bFree, _bImport, _bCode, _bUpdate });
            // Top-docked controls are added in reverse order because WinForms docks the last-added
            // control first. That places head at the very top and row2 lowest.
            Controls.AddRange(new Control[] { row2, row1, mid, _info, _msg, head });

            // The success text reads the expiry from the reply's nested licence dictionary. If
            // that lookup fails, the exception is raised inside Run's try block and its message is
            // shown instead.
            _bLogin.Click += (s, e) => Run(() => c.Activate(_login.Text, _pw.Text), r => r.Ok ? "Activated on this PC -- valid till " + LicenceClient.Fmt(((Dictionary<string, object>)r.Raw["licence"])["expiry"]) + "." : r.Message);
            _bTrial.Click += (s, e) => Run(() => c.StartTrial(_login.Text, _pw.Text), r => r.Ok ? "Free trial started." : r.Message);
            _bRefresh.Click += (s, e) => Run(() => c.Refresh(true), r => r.Ok ? "Licence refreshed." : r.Message);
            // Deactivation runs only after the user answers Yes, and the reply's own message is
            // shown whether it succeeded or not.
            _bFree.Click += (s, e) => { if (MessageBox.Show("Free this PC? You can then activate the plugin on another PC.", c.Name, MessageBoxButtons.YesNo) == DialogResult.Yes) Run(() => c.Deactivate(), r => r.Message); };
            // Uses a renew link from the current payload when one is present, and otherwise falls
            // back to the client's StoreUrl.
            _bRenew.Click += (s, e) => { var st = c.Status(); LicenceClient.Open(st.Payload != null && st.Payload.ContainsKey("renew") ? (string)st.Payload["renew"] : c.StoreUrl); };
            // ImportFile reports its outcome through m. A null m makes Render fall back to the
            // status message.
            _bImport.Click += (s, e) => { using (var dlg = new OpenFileDialog { Filter = "Licence|*.lic" }) { if (dlg.ShowDialog() == DialogResult.OK) { string m; c.ImportFile(dlg.FileName, out m); Render(m); } } };
            // The copied code is meant for the offline route described in the message, which ends
            // with a licence file brought back through Import.
            _bCode.Click += (s, e) => { Clipboard.SetText(c.DeviceCode()); Render("Device code copied. On another PC: website -> My plugins -> PC without internet -> paste it -> licence file -> Import here."); };
            _bUpdate.Click += (s, e) => { try { var p = c.DownloadUpdate(); Render("Update saved at " + p + " -- close the host app and run it."); } catch (Exception x) { Render(x.Message); } };
            Render(message);
        }

        /// <summary>
        /// Runs one blocking server call with the whole form disabled, then shows either msg's text
        /// for the reply or the exception's message. The password box is cleared only when f
        /// returns, so after a throw it keeps its text for a retry.
        /// </summary>
        private void Run(Func<ServerReply> f, Func<ServerReply, string> msg)
        {
            Enabled = false; Render("Checking...");
            try { var r = f(); _pw.Text = ""; Render(msg(r)); }
            catch (Exception x) { Render(x.Message); }
            Enabled = true;
        }

        private void Render(string message)
        {
            // Status is read afresh on each call, so the panel matches the client after the latest
            // action.
            var st = _c.Status(); var p = st.Payload;
            _msg.Text = message ?? _c.MessageFor(st);
            // Maps the state to a short label. None and Invalid both fall through to "Not
            // activated", and Warn with DaysLeft 5 gives "5 day(s) left".
            string lvl = st.State == LicState.Ok ? "Active" : st.State == LicState.Warn ? st.DaysLeft + " day(s) left" :
                st.State == LicState.Grace ? "Ended -- grace days" : st.State == LicState.Expired ? "Expired" :
                st.State == LicState.NeedOnline ? "Check online" : st.State == LicState.Clock ? "Date / time wrong" : "Not activated";
            // Without a payload only the not-activated line is shown. With one, the exp, lic, bn
            // and seller entries are read from it.
            _info.Text = p == null ? "This PC: not activated." :
                ("This PC: " + lvl + "\r\nValid till: " + LicenceClient.Fmt(p["exp"]) + "    Licence: " + p["lic"]?.ToString() + "\r\n" +
                 "Buyer: " + p["bn"]?.ToString() + "    Seller: " + p["seller"]?.ToString());
            bool act = p != null;
            // Refreshing and freeing need an activated PC, so both buttons follow whether a
            // payload exists.
            _bRefresh.Enabled = _bFree.Enabled = act;
            // A non-null result from UpdateAvailable makes the button visible and is also put into
            // its label.
            _bUpdate.Visible = _c.UpdateAvailable() != null;
            if (_c.UpdateAvailable() != null) _bUpdate.Text = "Update to " + _c.UpdateAvailable();
        }
    }
}
