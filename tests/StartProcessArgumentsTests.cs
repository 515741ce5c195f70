/*
 * Checks that StartProcessArguments joins arguments with spaces and quotes them the way the
 * Windows command-line parser reads them back. Plain arguments stay as they are, empty or spaced
 * ones get quotes, inner quotes are escaped, and backslashes double only before a quote.
 */
using Xunit;

namespace MeshCentralRouter.Tests
{
    public class StartProcessArgumentsTests
    {
        [Fact]
        public void UpdateHelperLineQuotesPathsWithSpaces()
        {
            StartProcessArguments arguments = new StartProcessArguments();
            arguments.Add("-platformupdate");
            arguments.Add(@"C:\Users\A B\AppData\Local\Temp\Almetia-Update\Almetia-1.exe");
            arguments.Add(@"C:\Program Files\Almetia\Almetia.exe");
            arguments.Add("-fa");
            Assert.Equal(@"-platformupdate ""C:\Users\A B\AppData\Local\Temp\Almetia-Update\Almetia-1.exe"" ""C:\Program Files\Almetia\Almetia.exe"" -fa", arguments.ToString());
        }

        /// <summary>
        /// For example, C:\A B\ gets quotes for its space, and its trailing backslash is doubled so
        /// it doesn't escape the closing quote. In a\"b, the backslash before the quote is doubled
        /// and the quote itself gets one more backslash.
        /// </summary>
        [Theory]
        [InlineData("", "\"\"")]
        [InlineData(@"C:\plain\path.exe", @"C:\plain\path.exe")]
        [InlineData(@"C:\A B\", @"""C:\A B\\""")]
        [InlineData(@"say ""hi""", @"""say \""hi\""""")]
        [InlineData(@"a\""b", @"""a\\\""b""")]
        public void QuotesAsWindowsReadsBack(string argument, string expected)
        {
            StartProcessArguments arguments = new StartProcessArguments();
            arguments.Add(argument);
            Assert.Equal(expected, arguments.ToString());
        }
    }
}
