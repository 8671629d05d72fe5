using System.Globalization;
using MagicView.Helpers;

namespace MagicView.Tests;

public class FormatHelpersTests
{
    public FormatHelpersTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    [Theory]
    [InlineData(1536L, "1.50 KB")]
    [InlineData(0L, "0 B")]
    [InlineData(1023L, "1023.00 B")]
    [InlineData(1L << 60, "1024.00 PB")]
    public void FormatSize_ScalesByPowersOf1024AndStopsAtPB(long bytes, string expected)
        => Assert.Equal(expected, FileSizeFormatter.FormatSize(bytes));

    [Theory]
    [InlineData(0L, "0 字节")]
    [InlineData(1000L, "1,000 字节")]
    [InlineData(1536L, "1.50 KB")]
    [InlineData(15360L, "15 KB")]
    public void FormatSizeWindows_KeepsBytesWholeAndDecimalsOnlyBelowTen(long bytes, string expected)
        => Assert.Equal(expected, FileSizeFormatter.FormatSizeWindows(bytes));

    [Theory]
    [InlineData(@"C:\photos\DSC0001.NEF", true)]
    [InlineData("cr2", true)]
    [InlineData("photo.jpg", false)]
    [InlineData(" ", false)]
    public void IsCameraFormat_TakesPathsOrBareExtensionsInAnyCase(string input, bool expected)
        => Assert.Equal(expected, ImageFormatHelper.IsCameraFormat(input));
}
