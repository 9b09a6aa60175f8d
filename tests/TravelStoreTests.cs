/*
 * Tests for the travel history and the store file: trips recorded newest first without repeats,
 * the cap of 50 entries, recovery from an unreadable file, and the dropping of malformed keys.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Jobs 10 and 11: the travel history and the store file.
public class TravelStoreTests
{
    /// <summary>
    /// Collects every "k" value in file order, which is the history order.
    /// </summary>
    static string[] Used(HostRun host) => Regex.Matches(File.ReadAllText(host.StorePath), "\"k\": \"([^\"]*)\"").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void TeleportRecordsTheDestinationNewestFirstWithoutRepeats()
    {
        HostRun host = HostRun.Start(HostRun.World + "link Home Mill\nlink Meadow Mill\nlink Mill Swamp\nteleport Meadow\nteleport Mill\nteleport Home\nteleport Swamp\nopen Home\nshow\nkey ctrl+Alpha2\nclick Chip_recent\nshow\n");
        // The trips land at Mill, Swamp and Mill again, and the store holds Mill first with no
        // second copy. The last teleport, from the unlinked Swamp, adds nothing.
        Assert.Equal(new[] { "120,31,-40", "900,20,1500" }, Used(host));
        string[] quick = HostRun.Lines(host.Shows[0]).SkipWhile(l => l != "RECENT").ToArray();
        Assert.Equal(new[] { "RECENT", "> Mill | just now · 126 m", "Swamp | just now · 1.7 km" }, quick[..3]);
        Assert.Contains("126 m east · last used just now", host.Shows[0]);
        Assert.Equal(new[] { "> Mill | just now | 126 m", "Swamp | just now | 1.7 km" }, HostRun.Lines(host.Shows[1]).Where(l => l.Contains("just now |")));
    }

    [Fact]
    public void HistoryKeepsTheNewest50()
    {
        string portals = string.Concat(Enumerable.Range(0, 52).Select(i => $"portal P{i} {i * 10} 0 0\n" + (i > 0 ? $"link P{i - 1} P{i}\n" : "")));
        // The 52 portals form a chain, so the 51 trips land on P1 to P51. P51 at 510,0,0 is
        // newest, and dropping the oldest entry leaves P2 at 20,0,0 as the fiftieth.
        HostRun host = HostRun.Start(portals + "load xportal\nload compass\n" + string.Concat(Enumerable.Range(0, 51).Select(i => $"teleport P{i}\n")));
        string[] used = Used(host);
        Assert.Equal(50, used.Length);
        Assert.Equal("510,0,0", used[0]);
        Assert.Equal("20,0,0", used[^1]);
    }

    [Fact]
    public void UnreadableStoreIsKeptAsBakAndBadKeysDrop()
    {
        HostRun host = new HostRun();
        File.WriteAllText(host.StorePath, "{ not json");
        host.Run(HostRun.World + "link Home Mill\nteleport Home\n");
        Assert.Contains("Could not read " + host.StorePath + ", starting empty (the old file is kept as .bak)", host.Output);
        // The broken text is kept byte for byte in the .bak file, and a new store is written
        // holding the Mill trip.
        Assert.Equal("{ not json", File.ReadAllText(host.StorePath + ".bak"));
        Assert.Equal(new[] { "120,31,-40" }, Used(host));
        // "bad", "nocomma" and the nulls are not valid keys and vanish when the store is
        // rewritten. The Map tab opened with ctrl+Alpha3 is stored as lastTab.
        File.WriteAllText(host.StorePath, "{\"entries\":[{\"key\":\"player@world\",\"pinned\":[\"60,30,70\",\"bad\",null],\"used\":[{\"t\":5,\"k\":\"nocomma\"},null]}]}");
        host.Run(HostRun.World + "open Home\nkey ctrl+Alpha3\nkey Escape\n");
        string store = File.ReadAllText(host.StorePath);
        Assert.Contains("\"pinned\": [\n        \"60,30,70\"\n      ]", store);
        Assert.Contains("\"used\": []", store);
        Assert.Contains("\"lastTab\": \"map\"", store);
    }

    [Fact]
    public void NoTripThroughAnUnlinkedPortal()
    {
        HostRun host = HostRun.Start(HostRun.World + "teleport Swamp\n");
        // A teleport from a portal with no link records no trip and does not even create the store
        // file.
        Assert.False(File.Exists(host.StorePath));
    }
}
