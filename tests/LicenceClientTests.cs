/*
 * Tests LicenceClient without a valid licence: reading the product config, importing bad licence
 * files, a stored token that fails verification, refusing to decrypt, and the result codes of
 * Refresh and Deactivate against the local refusing server and against a port where nothing
 * listens. Each client gets fresh folders from NewDir; DirWithForgedToken writes a licence file
 * named after the product code into the folder the client is given.
 */
using System;
using System.IO;
using MIROREX.Licence;
using Xunit;
using static MIROREX.Tests.Helpers;

namespace MIROREX.Tests
{
    public class LicenceClientTests
    {
        /// <summary>A data folder holding a licence file whose token does not verify.</summary>
        private static string DirWithForgedToken()
        {
            string dir = NewDir();
            // The token has the CL1.payload.signature shape with a fixed signature part, so the
            // tests expect it to be read yet fail verification.
            File.WriteAllText(Path.Combine(dir, LicenceConfig.Code + ".lic"),
                "{\"token\":\"CL1." + LicenceClient.B64E(new byte[] { 123, 125 }) + ".AAAA\"}");
            return dir;
        }

        [Fact]
        public void ProductKeyLoadsAndAFreshPcHasNoLicence()
        {
            var c = Client(LicenceConfig.Server, NewDir());
            // With the real product key and an empty data folder, TamperOk is expected true and
            // the state None.
            Assert.True(c.TamperOk());
            Assert.Equal(LicState.None, c.Status().State);
        }

        [Fact]
        public void FromConfigReadsTheProductsConfigAndNeedsItsKey()
        {
            // Passing the config type lets the test also supply NoKeyConfig, which lacks PublicKey
            // and Name, and expect the exact InvalidOperationException message.
            var c = LicenceClient.FromConfig(typeof(LicenceConfig), "1.0");
            Assert.Equal(new[] { LicenceConfig.Code, LicenceConfig.Name, LicenceConfig.Server }, new[] { c.Code, c.Name, c.Server });
            var x = Assert.Throws<InvalidOperationException>(() => LicenceClient.FromConfig(typeof(NoKeyConfig), "1.0"));
            Assert.Equal("LicenceConfig.cs needs Code, Server and PublicKey.", x.Message);
        }

        private static class NoKeyConfig
        {
            public const string Code = "plantools", Server = "https://mirorex.example";
        }

        [Fact]
        public void ImportRefusesWhatIsNotALicenceForThisPc()
        {
            string m, junk = Path.Combine(NewDir(), "junk.lic");
            File.WriteAllText(junk, "not json");
            var c = Client(StandIn, NewDir());
            // Text that is not JSON gets the "not a licence file" message, while the forged-token
            // file gets a different refusal; Token() staying null afterwards shows a failed import
            // stores nothing.
            Assert.False(c.ImportFile(junk, out m));
            Assert.Equal("This is not a licence file.", m);
            Assert.False(c.ImportFile(Path.Combine(DirWithForgedToken(), LicenceConfig.Code + ".lic"), out m));
            Assert.Equal("This licence file is not for this plugin / this PC.", m);
            Assert.Null(c.Token());
        }

        [Fact]
        public void AStoredTokenThatDoesNotVerifyIsInvalid()
        {
            // Here the forged file sits in the client's own data folder, so Status must report
            // Invalid rather than None.
            var c = Client(StandIn, DirWithForgedToken());
            var s = c.Status();
            Assert.Equal(LicState.Invalid, s.State);
            Assert.Equal("The licence on this PC is not valid -- please log in again.", c.MessageFor(s));
        }

        [Fact]
        public void NothingDecryptsWithoutAValidLicence()
        {
            string file = Path.Combine(NewDir(), "data.enc");
            File.WriteAllText(file, "CDATA1\n" + Convert.ToBase64String(new byte[32]));
            // A CDATA1 header and 32 bytes of base64 form the file; the test expects null both
            // with no licence and with the forged token.
            Assert.Null(Client(StandIn, NewDir()).DecryptFile(file));
            Assert.Null(Client(StandIn, DirWithForgedToken()).DecryptFile(file));
        }

        [Fact]
        public void RefreshAndDeactivateWithoutAValidToken()
        {
            // Without any token Refresh gives NONE and Deactivate says the plugin is not
            // activated.
            Assert.Equal("NONE", Client(StandIn, NewDir()).Refresh(true).Code);
            Assert.Equal("Not activated on this PC.", Client(StandIn, NewDir()).Deactivate().Message);

            var rejected = Client(StandIn, DirWithForgedToken());
            // The local server answers BAD_TOKEN, after which the client is expected to hold no
            // token.
            Assert.Equal("BAD_TOKEN", rejected.Refresh(true).Code);
            Assert.Null(rejected.Token());

            var offline = Client("http://127.0.0.1:" + FreePort(), DirWithForgedToken());
            // With nothing listening the code is NET and the token is kept, so a network failure
            // must not discard it.
            Assert.Equal("NET", offline.Refresh(true).Code);
            Assert.NotNull(offline.Token());
        }
    }
}
