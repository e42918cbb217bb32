/*
 * Unit tests for GridAxis, which keeps split fractions and pixel cells along one axis, and for
 * DownloadNames.Sanitize, which turns a path, URL or raw text into a usable Windows file name.
 */
using Babe.Models;
using Xunit;

namespace Babe.Tests;

public class GridAxisTests
{
    [Fact]
    public void MoveKeepsTheMinimumSizeNextToItsNeighbours()
    {
        var axis = new GridAxis();
        axis.Reset(3);
        axis.Move(1, 0.01, 1002);
        Assert.Equal(0.08, axis.Splits[1], 6);
        axis.Move(2, 0.99, 1002);
        Assert.Equal(0.92, axis.Splits[2], 6);
    }

    [Fact]
    public void ConstrainPushesSplitsApartAfterTheWindowShrinks()
    {
        var axis = new GridAxis();
        axis.Reset(2);
        axis.Move(1, 0.1, 2001);
        // Shrinking to 201 pixels forces the split from 0.1 up to 0.25 so the first cell keeps its
        // minimum size.
        axis.Constrain(201);
        Assert.Equal(0.25, axis.Splits[1], 6);
    }

    [Fact]
    public void CellOffsetsIncludeTheOnePixelGaps()
    {
        var axis = new GridAxis();
        axis.Reset(2);
        // Two cells share 101 pixels as 50 + 1 gap + 50, so the second cell starts at 51.
        Assert.Equal((0d, 50d), axis.Cell(0, 101));
        Assert.Equal((51d, 50d), axis.Cell(1, 101));
    }
}

public class DownloadNamesTests
{
    [Theory]
    [InlineData(@"C:\Users\me\Downloads\clip.mp4", "clip.mp4")]
    [InlineData("https://x.example/a/b%20c.txt", "b c.txt")]
    [InlineData("a<b>c:d|e?.txt", "a_b_c_d_e_.txt")]
    [InlineData("CON.txt", "_CON.txt")]
    [InlineData("com1", "_com1")]
    [InlineData("  . ", "Download")]
    public void Sanitize(string input, string expected) => Assert.Equal(expected, DownloadNames.Sanitize(input));

    [Fact]
    public void SanitizeCutsLongNamesTo180()
    {
        // 178 letters plus ". b.txt" is 185 characters; cutting to 180 leaves the letters and ".
        // ", and the trailing dot and space are then dropped.
        var name = DownloadNames.Sanitize(new string('a', 178) + ". b.txt");
        Assert.Equal(new string('a', 178), name);
    }
}
