using System.IO;
using MIROREX.Licence;
using Xunit;
using static MIROREX.Tests.Helpers;

namespace MIROREX.Tests
{
    public class LicenceClientTests
    {
        private static LicenceClient Client(string server, string dir) =>
            new LicenceClient(LicenceConfig.Code, LicenceConfig.Name, "1.0", server, LicenceConfig.PublicKey, LicenceConfig.StoreUrl, dir);

        /// <summary>A data folder holding a licence file whose token does not verify.</summary>
        private static string DirWithForgedToken()
        {
            string dir = NewDir();
            File.WriteAllText(Path.Combine(dir, LicenceConfig.Code + ".lic"),
                "{\"token\":\"CL1." + LicenceClient.B64E(new byte[] { 123, 125 }) + ".AAAA\"}");
            return dir;
        }

        [Fact]
        public void ProductKeyLoadsAndAFreshPcHasNoLicence()
        {
            var c = Client(LicenceConfig.Server, NewDir());
            Assert.True(c.TamperOk());
            Assert.Equal(LicState.None, c.Status().State);
        }

        [Fact]
        public void RefreshForgetsARejectedTokenAndKeepsItOffline()
        {
            Assert.Equal("NONE", Client(StandIn, NewDir()).Refresh(true).Code);

            var rejected = Client(StandIn, DirWithForgedToken());
            Assert.Equal("BAD_TOKEN", rejected.Refresh(true).Code);
            Assert.Null(rejected.Token());

            var offline = Client("http://127.0.0.1:" + FreePort(), DirWithForgedToken());
            Assert.Equal("NET", offline.Refresh(true).Code);
            Assert.NotNull(offline.Token());
        }
    }
}
