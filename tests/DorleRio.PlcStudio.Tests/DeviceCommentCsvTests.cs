/*
 * Export writes device comments into CSV text, and Parse reads them back. The parsed list comes
 * out ordered by address, and commas and quotes inside a comment survive. Lookup finds a comment
 * under a differently written form of the same address, such as lower case or leading zeros, and
 * returns an empty string when there is no entry.
 */
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Tests;

public class DeviceCommentCsvTests
{
    [Fact]
    public void ExportedCommentsParseBackUnderNormalizedAddresses()
    {
        var text = DeviceCommentCsv.Export("工程", [new("X7", "启动, \"按钮\""), new("D5.3", "位"), new("Z1", "变址")]);
        var parsed = DeviceCommentCsv.Parse(text);
        // The entries come back sorted by address, not in the order they were exported.
        Assert.Equal(["D5.3", "X7", "Z1"], parsed.Select(c => c.Address));
        Assert.Equal("启动, \"按钮\"", parsed[1].Text);
        var values = parsed.ToDictionary(c => c.Address, c => c.Text);
        // "x007" is expected to resolve to the same entry as X7.
        Assert.Equal("启动, \"按钮\"", DeviceCommentCsv.Lookup(values, "x007"));
        Assert.Equal("", DeviceCommentCsv.Lookup(values, "K10"));
    }

    /// <summary>
    /// The first case fails only on its third row, Q9, after two good rows; the second has a quote
    /// that is never closed.
    /// </summary>
    [Theory]
    [InlineData("X0,a\nX1,b\nQ9,c")]
    [InlineData("\"X0\tunclosed")]
    public void BadRowsAreRefused(string text) => Assert.Throws<FormatException>(() => DeviceCommentCsv.Parse(text));
}
