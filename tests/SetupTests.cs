/*
 * Tests SetupForm through its private controls. NewForm passes the server in MIROREX_TEST_SERVER
 * only while the constructor runs, so the form is expected to read it then. SignIn fills the
 * inputs, clicks a sign-in button and pumps the message queue until the trial button is enabled
 * again, then returns the status text. Install, a private static method, is invoked by reflection
 * on zips built in the test, with XDG_CONFIG_HOME pointing at a temp folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MIROREX.Setup;
using Xunit;
using static MIROREX.Tests.Helpers;

namespace MIROREX.Tests {
    public class SetupTests {
        /// <summary>A Setup window whose client talks to server.</summary>
        private static SetupForm NewForm(string server) {
            Environment.SetEnvironmentVariable("MIROREX_TEST_SERVER", server);
            // Clearing the variable in finally keeps it from reaching later forms, such as the one
            // built directly in EmptyPasswordAsksForBothAndSendsNothing.
            try { return new SetupForm(); } finally { Environment.SetEnvironmentVariable("MIROREX_TEST_SERVER", null); }
        }

        /// <summary>Fills both inputs, clicks button and waits until the inputs are enabled again.</summary>
        private static string SignIn(SetupForm f, string button) {
            // A WindowsFormsSynchronizationContext on the test thread lets work the form posts
            // back through the current context run when Pump calls DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            f.Show();
            Field<TextBox>(f, "_id").Text = "buyer@example.com";
            Field<TextBox>(f, "_pw").Text = "secret";
            Field<Button>(f, button).PerformClick();
            // The trial button becoming enabled marks the request as finished; the other inputs
            // are then checked to be enabled too.
            Pump(() => Field<Button>(f, "_trial").Enabled);
            Assert.True(Field<TextBox>(f, "_id").Enabled && Field<TextBox>(f, "_pw").Enabled && Field<Button>(f, "_activate").Enabled);
            return Field<Label>(f, "_status").Text;
        }

        [Fact]
        public void TrialAndInstallShowTheServersRefusal() {
            foreach (string button in new[] { "_trial", "_activate" })
                using (var f = NewForm(StandIn))
                    Assert.Equal("  No account for buyer@example.com on this stand-in licence server.", SignIn(f, button));
        }

        [Fact]
        public void AnUnreachableServerIsSaid() {
            using (var f = NewForm("http://127.0.0.1:" + FreePort()))
                Assert.Matches(@"^  Cannot reach the licence server \(\w+\)\.$", SignIn(f, "_trial"));
        }

        [Fact]
        public void EmptyPasswordAsksForBothAndSendsNothing() {
            // No test server is set, and the test expects the missing password to be reported at
            // once with the trial button and password box still enabled.
            using (var f = new SetupForm()) {
                f.Show();
                Field<TextBox>(f, "_id").Text = "buyer@example.com";
                Field<Button>(f, "_trial").PerformClick();
                Assert.Equal("  Please enter your email / ID and password.", Field<Label>(f, "_status").Text);
                Assert.True(Field<Button>(f, "_trial").Enabled && Field<TextBox>(f, "_pw").Enabled);
            }
        }

        [Fact]
        public void InstallOverwritesAndRefusesEntriesOutsideTheBundle() {
            string home = NewDir(), zip = Path.Combine(home, "plugin.zip");
            var install = typeof(SetupForm).GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Static);
            // Each entry holds its own name followed by the entry count, so the file on disk shows
            // which entry was written; two entries named Contents/a.txt both hold
            // "Contents/a.txt2".
            Action<string[]> pack = names => {
                using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                    foreach (string n in names)
                        using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(n + names.Length);
            };
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);   // BundleDir lands in home
            try {
                pack(new[] { "Contents/a.txt", "Contents/a.txt" });
                // Both duplicate entries land on the same file, so Install must overwrite, and the
                // zip is expected to be deleted afterwards.
                install.Invoke(null, new object[] { zip });
                string bundle = Path.Combine(home, "Autodesk", "ApplicationPlugins", "MIROREX_PlanTools_NET.bundle");
                Assert.Equal("Contents/a.txt2", File.ReadAllText(Path.Combine(bundle, "Contents", "a.txt")));
                Assert.False(File.Exists(zip));

                // ZipArchiveMode.Create needs a path with no file, which holds only because the
                // first Install removed the zip.
                pack(new[] { "../evil.txt" });
                // Invoke wraps the exception in TargetInvocationException, so the IOException is
                // checked as its inner exception.
                var x = Assert.Throws<TargetInvocationException>(() => install.Invoke(null, new object[] { zip }));
                Assert.IsType<IOException>(x.InnerException);
                // The entry would resolve to ApplicationPlugins, the bundle's parent folder, so
                // that is where the test checks nothing was written.
                Assert.False(File.Exists(Path.Combine(home, "Autodesk", "ApplicationPlugins", "evil.txt")));
            } finally {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            }
        }
    }
}
