using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using MIROREX.Licence;
using MIROREX.Setup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIROREX.Tests {
    public class SetupTests {
        internal static T Field<T>(object o, string name) {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        internal static string NewDir() {
            string d = Path.Combine(Path.GetTempPath(), "mirorex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void EmptyPasswordAsksForBothAndSendsNothing() {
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
            Action<string[]> pack = names => {
                using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                    foreach (string n in names)
                        using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(n + names.Length);
            };
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);   // BundleDir lands in home
            try {
                pack(new[] { "Contents/a.txt", "Contents/a.txt" });
                install.Invoke(null, new object[] { zip });
                string bundle = Path.Combine(home, "Autodesk", "ApplicationPlugins", "MIROREX_PlanTools_NET.bundle");
                Assert.Equal("Contents/a.txt2", File.ReadAllText(Path.Combine(bundle, "Contents", "a.txt")));
                Assert.False(File.Exists(zip));

                pack(new[] { "../evil.txt" });
                var x = Assert.Throws<TargetInvocationException>(() => install.Invoke(null, new object[] { zip }));
                Assert.IsType<IOException>(x.InnerException);
                Assert.False(File.Exists(Path.Combine(home, "Autodesk", "ApplicationPlugins", "evil.txt")));
            } finally {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            }
        }

        [Fact]
        public void ProductKeyLoadsAndAFreshPcHasNoLicence() {
            var c = new LicenceClient(LicenceConfig.Code, LicenceConfig.Name, "setup", LicenceConfig.Server,
                LicenceConfig.PublicKey, LicenceConfig.StoreUrl, NewDir());
            Assert.True(c.TamperOk());
            Assert.Equal(LicState.None, c.Status().State);
        }
    }
}
