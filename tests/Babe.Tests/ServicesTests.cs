/*
 * Tests that Preferences survives a save and load through its JSON file and falls back to defaults
 * when that file cannot be parsed, and that DownloadEntry.Status words each transfer state.
 */
using Babe.Services;
using Xunit;

namespace Babe.Tests;

public class PreferencesTests
{
    /// <summary>
    /// Runs once before any test in this class and points XDG_DATA_HOME at a new, empty temporary
    /// directory.
    /// </summary>
    static PreferencesTests() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);

    [Fact]
    public void SavedPreferencesLoadAgainAndAnUnreadableFileGivesDefaults()
    {
        new Preferences { IsListOnRight = true, PerformerGridLayout = "six", WindowWithList = new(10, 20, 1200, 800) }.Save();
        var loaded = Preferences.Load();
        Assert.True(loaded.IsListOnRight);
        Assert.Equal("six", loaded.PerformerGridLayout);
        Assert.Equal(new SavedBounds(10, 20, 1200, 800), loaded.WindowWithList);

        // Broken JSON must not throw; Load returns defaults instead, with the list on the left,
        // the "four" layout and no saved window.
        File.WriteAllText(Path.Combine(Preferences.DataDirectory, "preferences.json"), "{not json");
        var defaults = Preferences.Load();
        Assert.False(defaults.IsListOnRight);
        Assert.Equal("four", defaults.PerformerGridLayout);
        Assert.Null(defaults.WindowWithList);
    }
}

public class DownloadEntryTests
{
    /// <summary>
    /// Sizes use binary units with at most one decimal: 1536 bytes is 1.5 KB and 3 × 1024 × 1024 is
    /// 3 MB. A total of -1 means the size is unknown, so only the received amount is shown.
    /// </summary>
    [Theory]
    [InlineData(TransferState.ChoosingDestination, 0, 0, null, "Choosing save location…")]
    [InlineData(TransferState.Downloading, 1536, 3L * 1024 * 1024, null, "1.5 KB of 3 MB")]
    [InlineData(TransferState.Downloading, 2L * 1024 * 1024 * 1024, -1, null, "2 GB downloaded")]
    [InlineData(TransferState.Completed, 0, 0, null, "Completed")]
    [InlineData(TransferState.Cancelled, 0, 0, null, "Cancelled")]
    [InlineData(TransferState.Failed, 0, 0, "NetworkFailed", "Failed: NetworkFailed")]
    public void Status(TransferState state, long received, long total, string? error, string expected) =>
        Assert.Equal(expected, new DownloadEntry { State = state, Received = received, Total = total, Error = error }.Status);
}
