/*
 * Covers a service pump that retries a throwing service and throttles its error reports, the
 * matching of shop snapshots against known layouts, and a music library that reads tracks from
 * folders on disk. The music test builds its own temporary tree and removes it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Beyond.Plugin;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Xunit;

namespace Beyond.Tests.Plugin;

public class PluginRulesTests
{
    [Fact]
    public void FailingServiceRetriesAfterASecondAndReportsAtMostEveryThirtySeconds()
    {
        int runs = 0;
        var reports = new List<string>();
        // The service always throws. At 0 it runs and reports, at 0.5 it waits, at 1 it runs again
        // with no second report, and at 30 a report is allowed again.
        var pump = new RuntimeServicePump("svc", () => { runs++; throw new InvalidOperationException("x"); }, (name, _) => reports.Add(name));
        pump.Tick(0);
        pump.Tick(0.5);
        Assert.Equal(1, runs);
        pump.Tick(1);
        Assert.Equal(2, runs);
        Assert.Single(reports);
        pump.Tick(30);
        Assert.Equal(2, reports.Count);
        // A reporter that throws must not escape Tick, so returning normally is the whole check
        // here.
        var throwingReport = new RuntimeServicePump("svc", () => throw new InvalidOperationException(), (_, _) => throw new Exception("report"));
        throwingReport.Tick(0);
    }

    [Fact]
    public void ShopSnapshotsMatchOnlyKnownLayouts()
    {
        // Only 230 with the Pov6ExtendedCount layout is supported; 200 and 231 are not. For the
        // split-branch layout, Contains accepts 224 but not 225.
        Assert.True(ShopQuoteRules.Supports(ShopQuoteRules.Pov6ExtendedCount, 230));
        Assert.False(ShopQuoteRules.Supports(200, 230));
        Assert.False(ShopQuoteRules.Supports(231, 230));
        Assert.False(ShopQuoteRules.Contains(225, ShopQuoteRules.SplitBranchExtendedCount));
        Assert.True(ShopQuoteRules.Contains(224, ShopQuoteRules.SplitBranchExtendedCount));
    }

    [Fact]
    public void MusicLibraryKeepsPlayableFilesAndOneTraderTrack()
    {
        string root = Path.Combine(Path.GetTempPath(), "beyond-music-" + Guid.NewGuid().ToString("N"));
        try
        {
            foreach (string area in new[] { "rifts", "trader" })
            {
                Directory.CreateDirectory(Path.Combine(root, area));
                // Each folder gets an uppercase .OGG, an mp3, an empty wav and a text file. Only
                // the non-empty audio is kept, sorted by name, and the trader folder keeps a
                // single track.
                File.WriteAllBytes(Path.Combine(root, area, "b.OGG"), new byte[] { 1 });
                File.WriteAllBytes(Path.Combine(root, area, "a.mp3"), new byte[] { 1 });
                File.WriteAllBytes(Path.Combine(root, area, "empty.wav"), Array.Empty<byte>());
                File.WriteAllBytes(Path.Combine(root, area, "notes.txt"), new byte[] { 1 });
            }
            Assert.Equal(new[] { "a.mp3", "b.OGG" }, Array.ConvertAll(BeyondMusicLibrary.Read(root, "rifts"), Path.GetFileName));
            Assert.Single(BeyondMusicLibrary.Read(root, "trader"));
            // A folder that does not exist yields an empty list, and Fallback maps floors/3 to
            // dungeon.
            Assert.Empty(BeyondMusicLibrary.Read(root, "dungeon"));
            Assert.Equal("dungeon", BeyondMusicLibrary.Fallback("floors/3"));
        }
        finally { Directory.Delete(root, true); }
    }
}
