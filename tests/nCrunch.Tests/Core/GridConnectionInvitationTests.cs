using System;
using System.Text;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Connectivity;
using Xunit;

namespace nCrunch.Tests.Core
{
    public class GridConnectionInvitationTests
    {
        private static readonly string Key = Convert.ToBase64String(new byte[32] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 });
        private static readonly string Hash = Convert.ToBase64String(new byte[32]);

        private static string invitation(string payload)
        {
            return "ncrunch-grid://v3/" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnInvitationReadsBackAsWritten(bool useEncryption)
        {
            var text = new GridConnectionInvitation(new GridAddress("build-node", 41141), Hash, Key, useEncryption).ToString();
            // Spaces before the text and a newline after it are added to show that Parse trims
            // them.
            var read = GridConnectionInvitation.Parse("  " + text + "\n");

            Assert.StartsWith("ncrunch-grid://v3/", text);
            // Written as build-node but expected as BUILD-NODE, so either the host comes back
            // upper-cased or GridAddress ignores case.
            Assert.Equal(new GridAddress("BUILD-NODE", 41141), read.Address);
            Assert.Equal(Hash, read.PublicKeyHash);
            Assert.Equal(Key, read.AccessKey);
            Assert.Equal(useEncryption, read.UseEncryption);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHg==")]
        [InlineData("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8gIQ==")]
        [InlineData("AQIDBAUGBwgJCgsMDQ4PEBESExQVFhcYGRobHB0eHyB=")]
        public void AccessKeysMustBeCanonicalBase64Of32Bytes(string accessKey)
        {
            Assert.Throws<FormatException>(() => GridConnectionInvitation.ValidateAccessKey(accessKey));
            // The constructor runs the same check, so it cannot be given a value the validator
            // refuses; null and empty keys are refused as well.
            Assert.Throws<FormatException>(() => new GridConnectionInvitation(new GridAddress("node", 1), Hash, accessKey, true));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHg==")]
        [InlineData("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8gIQ==")]
        public void PublicKeyHashesMustBe32Bytes(string publicKeyHash)
        {
            Assert.Throws<FormatException>(() => GridConnectionInvitation.ValidatePublicKeyHash(publicKeyHash));
            Assert.Throws<FormatException>(() => new GridConnectionInvitation(new GridAddress("node", 1), publicKeyHash, Key, true));
        }

        [Theory]
        [InlineData("ncrunch-grid://v2/")]
        [InlineData("node\n41141\nHASH\nKEY")]
        [InlineData("node\n0\nHASH\nKEY\nTLS")]
        [InlineData("node\n+41141\nHASH\nKEY\nTLS")]
        [InlineData("node\n41141\nHASH\nKEY\nSSL")]
        [InlineData("\n41141\nHASH\nKEY\nTLS")]
        public void MalformedInvitationsAreRejected(string payload)
        {
            // Text starting with ncrunch gets a fixed Base64 tail after a v2 prefix. Other
            // payloads have HASH and KEY swapped for valid values, so each one fails on a single
            // field: only four lines, port 0, a signed port, SSL in place of TLS, or an empty
            // host.
            var text = payload.StartsWith("ncrunch") ? payload + "bm9kZQ==" : invitation(payload.Replace("HASH", Hash).Replace("KEY", Key));

            Assert.Throws<FormatException>(() => GridConnectionInvitation.Parse(text));
        }
    }
}
