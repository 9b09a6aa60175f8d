/*
 * Tests for the Quick tab's pinned, recent and nearest sections and for the List tab's sorting,
 * (none) row, letter rail, wheel scrolling and chips. Portals are laid out along known
 * coordinates, so distances and orders can be checked exactly.
 */
using System.Linq;
using Xunit;

// Jobs 4 and 5: the Quick tab's sections and the List tab with its chips, rail and wheel.
public class QuickListTests
{
    [Fact]
    public void QuickShowsPinsAsNumberedTilesRecentAndNearest()
    {
        // Swamp is pinned before Mill, which makes Swamp tile 1 and Mill tile 2. The trip from
        // Meadow lands at Mountain, putting Mountain in RECENT. Pinned and recent portals stay out
        // of NEAREST, leaving only Meadow there. A bare Alpha2 selects tile 2. While a search
        // runs, PINNED stays and the other sections vanish.
        HostRun host = HostRun.Start(HostRun.World + "link Meadow Mountain\nopen Home\nclick Swamp\nkey ctrl+P\nclick Mill\nkey ctrl+P\nteleport Meadow\nopen Home\nshow\nkey Alpha2\nshow\ntype m\nshow\n");
        string[] lines = HostRun.Lines(host.Shows[0]).SkipWhile(l => !l.StartsWith("PINNED")).ToArray();
        Assert.Equal(new[] { "PINNED | 1-6 to jump · Ctrl+P pins the selected portal", "1 | Swamp | 1.7 km", "2 | Mill | 126 m", "RECENT", "Mountain | just now · 2.4 km", "NEAREST", "Meadow | 92 m" }, lines[..7]);
        Assert.Contains("> 2 | Mill | 126 m", host.Shows[1]);
        string[] searching = HostRun.Lines(host.Shows[2]);
        Assert.Contains("4 of 4 · Enter = top match", searching);
        Assert.Contains("2 | Mill | 126 m", searching.SkipWhile(l => l != "PINNED"));
        Assert.DoesNotContain("NEAREST", searching);
        Assert.DoesNotContain("RECENT", searching);
    }

    [Fact]
    public void NearestTakesTheRoomThatIsLeft()
    {
        string portals = string.Concat(Enumerable.Range(1, 9).Select(i => $"portal P{i} {i * 10} 0 0\n"));
        HostRun host = HostRun.Start("portal Home 0 0 0\n" + portals + "load xportal\nload compass\nopen Home\nshow\n");
        string[] lines = HostRun.Lines(host.Shows[0]);
        // With no pins and no recent trips, Nearest lists 6 of the 9 portals.
        Assert.Equal(6, lines.SkipWhile(l => l != "NEAREST").Skip(1).TakeWhile(l => l.StartsWith("P")).Count());
    }

    const string Letters = "portal Home 0 0 0\n";
    /// <summary>
    /// Portal i, counted from 0, sits at x = 10i + 10 and z = 5i, at the same height as Home. The
    /// script ends on the List tab.
    /// </summary>
    static string ThirtyPortals() => Letters + string.Concat("Alder Ash Aspen Birch Beech Bramble Cedar Cliff Cove Dale Dune Elm Fen Fjord Glade Grove Heath Hill Marsh Meadow Mill Moor Oak Peak Pine Reed Ridge Stone Vale Wood"
        .Split(' ').Select((n, i) => $"portal {n} {i * 10 + 10} 0 {i * 5}\n")) + "load xportal\nload compass\nopen Home\nkey ctrl+Alpha2\n";

    /// <summary>
    /// Keeps only list rows, meaning lines whose last bar-separated field ends in a distance in m
    /// or km.
    /// </summary>
    static string[] Rows(string show) => HostRun.Lines(show).Where(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"\| .*\d k?m$")).ToArray();

    [Fact]
    public void ListIsSortedWithTheNoneRowAndARailThatJumpsToALetter()
    {
        HostRun host = HostRun.Start(ThirtyPortals() + "show\nclick M\nshow\n");
        string[] lines = HostRun.Lines(host.Shows[0]);
        Assert.Equal("> (none)", lines.First(l => l.Contains("(none)")));
        // Aspen sits at 30,0,10, which is 31.6 m from Home and shows as 31 m, so distances are cut
        // down to whole metres. Beech at 50,0,20 gives 53.9, shown as 53.
        Assert.Equal(new[] { "Alder | 10 m", "Ash | 20 m", "Aspen | 31 m", "Beech | 53 m" }, Rows(host.Shows[0])[..4]);
        // The rail is the one-letter lines, one for each first letter in use. Clicking M scrolls
        // the list to Marsh, the first M name.
        Assert.Equal("ABCDEFGHMOPRSVW", string.Concat(lines.Where(l => l.Length == 1)));
        Assert.StartsWith("Marsh", Rows(host.Shows[1])[0]);
    }

    [Fact]
    public void WheelScrollsByRowsPerStepAndMovingKeepsTheSelectionInView()
    {
        HostRun host = HostRun.Start(ThirtyPortals() + "wheel -1\nshow\nwheel 1\nshow\nkey PageDown\nkey PageDown\nkey DownArrow\nshow\n");
        // Counting the (none) row as row 0, one wheel step down brings row 4, Beech, to the top.
        // With 2 rows per step it brings row 2, Ash.
        Assert.StartsWith("Beech", Rows(host.Shows[0])[0]);
        Assert.Equal("> (none)", HostRun.Lines(host.Shows[1]).First(l => l.Contains("(none)")));
        // Mill at 210,0,100 is 232.6 m away, shown as 232 m. After two PageDowns and a Down it is
        // selected, and it is the last visible row, so the list scrolled only as far as needed.
        Assert.Equal("> Mill | 232 m", Rows(host.Shows[2])[^1]);
        HostRun twoRows = new HostRun();
        System.IO.File.WriteAllText(System.IO.Path.Combine(twoRows.Dir, "com.quavatro.portalpicker.cfg"), "[Panel]\nRows per scroll step = 2\n");
        host = twoRows.Run(ThirtyPortals() + "wheel -1\nshow\n");
        Assert.StartsWith("Ash", Rows(host.Shows[0])[0]);
    }

    [Fact]
    public void ChipsListRecentPinnedAndNearest()
    {
        HostRun host = HostRun.Start(HostRun.World + "link Mill Swamp\nlink Meadow Mountain\nteleport Mill\nteleport Meadow\nopen Home\nclick Swamp\nkey ctrl+P\nkey ctrl+Alpha2\nclick Chip_recent\nshow\nclick Chip_pinned\nshow\nclick Chip_nearest\nshow\n");
        // Mountain and then Swamp were reached by the two trips, and Recent lists the newest
        // first. Swamp stays selected from the earlier click.
        Assert.Equal(new[] { "Mountain | just now | 2.4 km", "> Swamp | just now | 1.7 km" }, Rows(host.Shows[0]));
        Assert.Contains("* Recent", host.Shows[0]);
        Assert.Equal(new[] { "> Swamp | just now | 1.7 km" }, Rows(host.Shows[1]));
        // Nearest lists all four portals by distance and keeps the recent marks on the rows.
        Assert.Equal(new[] { "Meadow | 92 m", "Mill | 126 m", "> Swamp | just now | 1.7 km", "Mountain | just now | 2.4 km" }, Rows(host.Shows[2]));
    }
}
