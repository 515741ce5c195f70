/*
 * Checks that typed device codes become plain ASCII digits: spaces and hyphens are dropped,
 * Persian and Arabic-Indic digits map to 0-9, and null becomes an empty string. Both normalizing
 * helpers must give the same result.
 */
using Xunit;

namespace MeshCentralRouter.Tests
{
    public class HomeAccessTests
    {
        [Theory]
        [InlineData("851 888 750", "851888750")]
        [InlineData("۸۵۱-۸۸۸-۷۵۰", "851888750")]
        [InlineData("٤٨٢ 135", "482135")]
        [InlineData(null, "")]
        public void HomeCodesBecomeAsciiDigits(string typed, string expected)
        {
            Assert.Equal(expected, RemoteAccessDeviceId.SafeNormalize(typed));
            Assert.Equal(expected, RemoteAccessDeviceId.SafeNormalizedAccessCode(typed));
        }
    }
}
