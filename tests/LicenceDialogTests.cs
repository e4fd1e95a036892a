/*
 * Drives LicenceDialog and the example command through private controls such as _msg, _pw and the
 * buttons, read with Field. The dialog talks to the local server that refuses every sign-in, so
 * each click has a known outcome; the tests check the message shown, which buttons are enabled or
 * visible, and what goes on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using MIROREX.Licence;
using Xunit;
using static MIROREX.Tests.Helpers;

namespace MIROREX.Tests
{
    public class LicenceDialogTests
    {
        [Fact]
        public void TheExamplesCommandOnAPcWithNoLicenceOpensTheDialog()
        {
            // Environment variables are process-wide, so the finally block resets this one for the
            // tests that follow.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDir());   // the example's data folder
            try
            {
                string seen = null;
                // Main runs on this thread and does not return while its window is open, so a
                // Windows Forms Timer, whose Tick is raised by this thread's message loop,
                // inspects and closes whatever form is open.
                var t = new Timer { Interval = 100 };
                t.Tick += (s, e) =>
                {
                    var f = Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (f == null) return;
                    // Only the first form is recorded: the dialog's message text, or another
                    // form's type name so the assertion shows what opened; every form is closed so
                    // Main can return.
                    seen = seen ?? (f is LicenceDialog ? Field<Label>(f, "_msg").Text : f.GetType().Name);
                    f.Close();
                };
                t.Start();
                // Main is private in the Example assembly, so it is found by reflection and
                // invoked with no arguments.
                Assembly.Load("Example").GetType("MIROREX.Example.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                t.Stop();
                Assert.Equal("Log in once to use " + LicenceConfig.Name + " on this PC.", seen);
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); }
        }

        [Fact]
        public void SignInButtonsShowTheServersRefusalAndClearThePassword()
        {
            using (var d = new LicenceDialog(Client(StandIn, NewDir())))
            {
                d.Show();
                // Both buttons take the same steps; the asserts follow the click with no waiting,
                // so the test expects the sign-in finished, the password box emptied and the
                // dialog enabled again when PerformClick returns.
                foreach (string button in new[] { "_bLogin", "_bTrial" })
                {
                    Field<TextBox>(d, "_login").Text = "buyer@example.com";
                    Field<TextBox>(d, "_pw").Text = "secret";
                    Field<Button>(d, button).PerformClick();
                    Assert.Equal("No account for buyer@example.com on this stand-in licence server.", Field<Label>(d, "_msg").Text);
                    Assert.Equal("", Field<TextBox>(d, "_pw").Text);
                    Assert.True(d.Enabled);
                }
            }
        }

        [Fact]
        public void CopyDeviceCodePutsThisPcsCodeOnTheClipboard()
        {
            var c = Client(StandIn, NewDir());
            using (var d = new LicenceDialog(c))
            {
                d.Show();
                Field<Button>(d, "_bCode").PerformClick();
                Assert.StartsWith("Device code copied.", Field<Label>(d, "_msg").Text);
            }
            // The clipboard is read after the dialog is disposed, so the copied text must outlast
            // it.
            string code = Clipboard.GetText();
            Assert.StartsWith("CD1-", code);
            // The text after "CD1-" is base64 of a JSON object; key p must be the product code and
            // h the client's DeviceHash.
            var p = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Encoding.UTF8.GetString(LicenceClient.B64D(code.Substring(4))));
            Assert.Equal(LicenceConfig.Code, p["p"]);
            Assert.Equal(c.DeviceHash(), p["h"]);
        }

        [Fact]
        public void WithoutALicenceRefreshAndFreeAreOffAndUpdateNeedsActivation()
        {
            var c = Client(StandIn, NewDir());
            using (var d = new LicenceDialog(c))
            {
                d.Show();
                // With no licence, Refresh and Free are both disabled, and Update stays hidden
                // while Latest is unset.
                Assert.False(Field<Button>(d, "_bRefresh").Enabled || Field<Button>(d, "_bFree").Enabled);
                Assert.False(Field<Button>(d, "_bUpdate").Visible);
            }
            // Latest is set before a second dialog is built, which then shows Update with that
            // version; clicking it without activation only shows a message.
            c.Latest = "2.0";
            using (var d = new LicenceDialog(c))
            {
                d.Show();
                var update = Field<Button>(d, "_bUpdate");
                Assert.True(update.Visible);
                Assert.Equal("Update to 2.0", update.Text);
                update.PerformClick();
                Assert.Equal("Activate the plugin first.", Field<Label>(d, "_msg").Text);
            }
        }
    }
}
