/*
 * Shared test support: starts one local licence server on a free loopback port for the whole run,
 * builds LicenceClient instances from the product's LicenceConfig with a chosen server and data
 * folder, reads private instance fields by reflection so tests can reach form controls, makes
 * throwaway temp folders, and pumps the Windows Forms queue while waiting. The assembly attribute
 * runs tests one at a time, so tests that set process-wide environment variables or use the
 * clipboard and open forms do not overlap.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MIROREX.Licence;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIROREX.Tests {
    internal static class Helpers {
        /// <summary>The licence server's stand-in, started once on a free port.</summary>
        internal static readonly string StandIn = StartStandIn();

        /// <summary>
        /// The listener returned by Start is dropped, so the server keeps answering until the test
        /// process ends.
        /// </summary>
        private static string StartStandIn() {
            int port = FreePort();
            LicenceServer.Program.Start(port);
            return "http://127.0.0.1:" + port;
        }

        /// <summary>A port where nothing listens.</summary>
        internal static int FreePort() {
            // Port 0 lets the system pick an unused loopback port, read back from LocalEndpoint;
            // after Stop nothing listens there, which tests use both for the server and as an
            // unreachable address.
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return port;
        }

        /// <summary>The product's client, version 1.0, with its own data folder.</summary>
        internal static LicenceClient Client(string server, string dir) {
            // Only server and data folder vary; the version is fixed at "1.0" and everything else
            // comes from LicenceConfig.
            return new LicenceClient(LicenceConfig.Code, LicenceConfig.Name, "1.0", server, LicenceConfig.PublicKey, LicenceConfig.StoreUrl, dir);
        }

        internal static T Field<T>(object o, string name) {
            // Private fields of base classes are not found this way; an unknown name makes
            // GetField return null and GetValue then throws NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        internal static string NewDir() {
            // A new GUID per call keeps each client's data folder empty and separate from every
            // other test; the folders are not deleted.
            string d = Path.Combine(Path.GetTempPath(), "mirorex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs the UI thread's queue until done() holds, for 30 s at most.</summary>
        internal static void Pump(Func<bool> done) {
            var until = DateTime.Now.AddSeconds(30);
            // Returns quietly when 30 s pass, leaving the caller's assertions to fail.
            while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        }
    }
}
