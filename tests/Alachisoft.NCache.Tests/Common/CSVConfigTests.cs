/*
 * Checks that a delimiter identifier parsed by CSVConfig maps back to its characters: "cr" and
 * "lf" name carriage return and line feed, and other text stands for itself.
 */
using Alachisoft.NCache.Common.DataPersistence;
using Xunit;

namespace Alachisoft.NCache.Tests.Common
{
    public class CSVConfigTests
    {
        [Theory]
        [InlineData("cr", "\r")]
        [InlineData("lf", "\n")]
        [InlineData("|", "|")]
        public void ParsedDelimiter_MapsToItsCharacters(string identifier, string expected)
        {
            Assert.Equal(expected, CSVConfig.GetDelimeterValue(CSVConfig.ParseDelemiter(identifier)));
        }
    }
}
