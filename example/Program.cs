// Plays the part of a plugin's command, as its host program would run it: the plugin builds its
// licence client from its LicenceConfig, starts the daily refresh, and runs the command only when
// Guard lets it through. On a PC with no licence, Guard opens the licence dialog instead.
using System;
using System.Windows.Forms;
using MIROREX.Licence;

namespace MIROREX.Example {
    internal static class Program {
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            var lic = LicenceClient.FromConfig("1.0.0");
            lic.Start();
            if (lic.Guard()) MessageBox.Show("The command runs.", lic.Name);
        }
    }
}
