// Tests of the sign-in page's non-WPF rules: the server version check, the server choice and the password helpers.
using System.Security;
using Xunit;

namespace MeshCentralRouter.Tests
{
    public class SignInTests
    {
        [Theory]
        [InlineData("10.0.1", 10, 0, 1, 0, true)]
        [InlineData("10.0.1", 10, 0, 1, 1, false)]
        [InlineData("10.1", 10, 0, 9, 9, true)]
        [InlineData("9.9.9.9", 10, 0, 0, 0, false)]
        [InlineData("11", 10, 0, 1, 0, true)]
        public void ServerVersionIsComparedPartByPart(string text, int major, int minor, int patch, int build, bool expected)
        {
            VersionParts version;
            Assert.True(VersionParts.TryParse(text, out version));
            Assert.Equal(expected, version.AtLeast(major, minor, patch, build));
        }

        /// <summary>
        /// Empty text, a non-numeric part, more than four parts and a negative part all fail to
        /// parse.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("10.x")]
        [InlineData("1.2.3.4.5")]
        [InlineData("-1.0")]
        public void UnreadableVersionIsRefused(string text)
        {
            VersionParts version;
            Assert.False(VersionParts.TryParse(text, out version));
        }

        [Fact]
        public void LocalServerNeedsAnHttpAddress()
        {
            bool ignored;
            // The server choice is matched regardless of case. Local is kept with an https address
            // but not with an ftp one; in that case it falls back to Cloud and reports the
            // discarded address through the out flag. Choosing cloud with no address discards
            // nothing.
            Assert.Equal(ServerConnection.Local, ServerConnection.Normalize("LOCAL", "https://192.168.0.5:8443", out ignored));
            Assert.False(ignored);
            Assert.Equal(ServerConnection.Cloud, ServerConnection.Normalize("local", "ftp://server", out ignored));
            Assert.True(ignored);
            Assert.Equal(ServerConnection.Cloud, ServerConnection.Normalize("cloud", null, out ignored));
            Assert.False(ignored);
        }

        [Fact]
        public void PasswordSurvivesTheSecureStringRoundTrip()
        {
            SecureString secure = "پسورد-123".ToSecureString();
            // ToSecureString on a SecureString gives an independent copy that still reads back
            // after the source is disposed. An empty SecureString reads back as an empty string.
            SecureString copy = secure.ToSecureString();
            secure.Dispose();
            Assert.Equal("پسورد-123", copy.PlainText());
            Assert.Equal("", new SecureString().PlainText());
        }
    }
}
