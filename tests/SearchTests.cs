/*
 * Tests for the search box: how matches are ranked and which one is targeted, what Enter does,
 * Esc, the clear button and right-click, and which keys never reach the text. Mills is a shared
 * world of mill-named portals with Home already linked to Swamp.
 */
using Xunit;

// Job 3: searching ranks and targets; Enter, Esc, the clear button and the keys kept out of the box.
public class SearchTests
{
    const string Mills = "portal Home 0 30 0\nportal \"Old Mill\" 120 31 -40\nportal Millbrook 900 20 1500\nportal Camill 50 0 50\nportal \"Dark Mill\" 3000 0 0\nportal Swamp 100 0 -100\nlink Home Swamp\nload xportal\nload compass\nopen Home\n";

    [Fact]
    public void TypingRanksByStartThenWordThenAnywhereThenDistance()
    {
        // Six portals besides Home exist, and Swamp is the only one that fails to match. Millbrook
        // starts with "mill" and ranks first. Word matches follow nearest first: 10 m, 126 m, then
        // 3.0 km. Camill matches only inside a word, so it comes last. The top match is selected
        // and described on the bottom line.
        string[] lines = HostRun.Lines(HostRun.Start("portal \"Amill Mill\" 10 30 0\n" + Mills + "key ctrl+Alpha2\ntype mill\nshow\n").Shows[0]);
        int at = System.Array.IndexOf(lines, "> Millbrook | 1.7 km");
        Assert.Contains("5 of 6 · Enter = top match", lines);
        // "Amill Mill" is a word match through its second word.
        Assert.Equal(new[] { "> Millbrook | 1.7 km", "Amill Mill | 10 m", "Old Mill | 126 m", "Dark Mill | 3.0 km", "Camill | 76 m" }, lines[at..(at + 5)]);
        Assert.Contains("1.7 km north-east", lines);
    }

    [Fact]
    public void EnterLinksTheOnlyOrTopMatchAndNothingOnNoMatch()
    {
        // With no match, Enter links nothing, and Home keeps its Swamp link.
        HostRun host = HostRun.Start(Mills + "type zz\nkey Return\nshow\nportals\nquit\n");
        Assert.Contains("no match", host.Shows[0]);
        Assert.Contains("Home at 0,30,0 -> Swamp", host.Output);
        // The Recent chip shows Camill but not the top match, Millbrook; a row picked with Down still wins.
        host.Run(Mills + "type cam\nshow\nkey Return\nportals\nteleport Home\nopen Home\nkey ctrl+Alpha2\nclick Recent\ntype mill\nkey Return\nportals\n"
            + "open Home\ntype mill\nkey DownArrow\nkey Return\nportals\n");
        Assert.Contains("1 match · Enter to link", host.Shows[0]);
        Assert.Contains("Home at 0,30,0 -> Camill", host.Output);
        Assert.Contains("Home at 0,30,0 -> Millbrook", host.Output);
        Assert.Contains("Home at 0,30,0 -> Old Mill", host.Output);
    }

    [Fact]
    public void EscClearsAndRestoresTheTargetThenCancels()
    {
        // The first Escape clears the search and restores Swamp as the selected target. The second
        // Escape cancels the panel, so the final show records nothing. Swamp at 100,0,-100 is
        // 144.6 m from Home at 0,30,0 counting the height difference, shown as 144 m.
        HostRun host = HostRun.Start(Mills + "type mill\nkey Escape\nshow\nkey Escape\nshow\nportals\n");
        string[] lines = HostRun.Lines(host.Shows[0]);
        Assert.Single(host.Shows);
        Assert.Contains("5 portals", lines);
        Assert.Contains("Search portals: just start typing", lines);
        Assert.Contains("> Swamp | 144 m", lines);
        Assert.Contains("Home at 0,30,0 -> Swamp", host.Output);
    }

    [Fact]
    public void ClearButtonAndRightClickClearTheSearch()
    {
        // Clicking x and right-clicking the box both clear the search. The last top match,
        // Millbrook or Camill, stays selected.
        HostRun host = HostRun.Start(Mills + "type mill\nclick x\nshow\ntype cam\nrclick cam\nshow\n");
        foreach (string show in host.Shows)
        {
            Assert.Contains("5 portals", show);
            Assert.DoesNotContain("match", show);
        }
        Assert.Contains("> Millbrook | 1.7 km", host.Shows[0]);
        Assert.Contains("> Camill | 76 m", host.Shows[1]);
    }

    [Fact]
    public void ShortcutsAreNotTypedButDigitsInsideASearchAre()
    {
        // Ctrl shortcuts and bare digits typed before any search text leave the box empty. Once
        // the box holds "c", Alpha3 types a 3 into it.
        HostRun host = HostRun.Start(Mills + "key ctrl+P\nkey ctrl+Alpha2\nkey ctrl+Alpha1\nkey Alpha1\nkey Alpha6\nshow\ntype c\nkey Alpha3\nshow\n");
        Assert.Contains("5 portals", host.Shows[0]);
        Assert.Contains("\n          c3\n", host.Shows[1]);
    }
}
