/*
 * Runs the map tab on a world where a fog circle hides Cave, a second player, Bjorn, stands
 * nearby, and the player is near Home. The tests read dot, marker and selection-ring pixel
 * positions and labels from the shows. They also check zoom about the pointer, panning, the zoom
 * kept across openings, and the tab going off under the nomap server key.
 */
using System.Linq;
using Xunit;

// Job 6: the map tab: dots, markers, players, tags, zoom and pan, and the map being off.
public class MapTests
{
    const string Map = "portal Home 0 30 0\nportal Mill 300 31 -40\nportal Swamp 900 20 700\nportal Cave -300 0 200\nfog -300 200 50\nother Bjorn 200 100\nplayer 10 30 10 45\nload xportal\nload compass\nopen Home\nkey ctrl+Alpha3\n";

    /// <summary>
    /// Keeps only marker lines, in show order, so positions can be compared as whole arrays.
    /// </summary>
    static string[] Markers(string show) => HostRun.Lines(show).Where(l => l.StartsWith("Dot ") || l.StartsWith("Here ") || l.StartsWith("Player ") || l.StartsWith("SelRing ")).ToArray();

    [Fact]
    public void MapShowsExploredDotsThePlayerAndOthers()
    {
        // Cave at -300,0,200 is about 361 m from Home and lies toward negative x and positive z,
        // hence "361 m north-west". Swamp at 900,20,700 is about 1140 m, shown as 1.1 km. Cave
        // gets a dot only while selected, since the fog hides it otherwise.
        HostRun host = HostRun.Start(Map + "show\nclick Cave\nshow\nclick Dot#2\nshow\nhover Dot#1\nshow\n");
        string[] lines = HostRun.Lines(host.Shows[0]);
        Assert.Contains("* Map", lines);
        Assert.Equal(new[] { "Dot 380,234", "Dot 478,355", "Here 332,242", "Player 363,257" }, Markers(host.Shows[0]));
        Assert.Contains("You", lines);
        Assert.Contains("Bjorn", lines);
        Assert.DoesNotContain("Mill", lines.Where(l => !l.Contains("|")));
        Assert.Contains("SelRing 281,273", Markers(host.Shows[1]));
        Assert.Contains("Dot 281,273", Markers(host.Shows[1]));
        Assert.Contains("361 m north-west", host.Shows[1]);
        Assert.Contains("> Swamp | 1.1 km", host.Shows[2]);
        Assert.Contains("SelRing 478,355", Markers(host.Shows[2]));
        Assert.DoesNotContain("Dot 281,273", Markers(host.Shows[2]));
        Assert.Contains("Mill", HostRun.Lines(host.Shows[3]));
    }

    [Fact]
    public void WheelZoomsAboutThePointerDragPansAndTheZoomIsKept()
    {
        // Four wheel steps over the frame zoom in. The 100-pixel drag shifts every marker by 100
        // in x. Zooming out over the dot keeps that dot at 548,222. On reopening, the view
        // re-centres, but the zoom saved in the store file stays.
        HostRun host = HostRun.Start(Map + "wheel 1 MapFrame\nwheel 1 MapFrame\nwheel 1 MapFrame\nwheel 1 MapFrame\nshow\ndrag MapFrame 100 0\nshow\nwheel -1 Dot\nshow\nkey Escape\nopen Home\nshow\n");
        string[] zoomed = Markers(host.Shows[0]);
        Assert.Equal(new[] { "Dot 448,222", "Here 332,242", "Player 408,278" }, zoomed);
        Assert.Contains("Mill", HostRun.Lines(host.Shows[0]));
        Assert.Equal(new[] { "Dot 548,222", "Here 432,242", "Player 508,278" }, Markers(host.Shows[1]));
        Assert.Equal(new[] { "Dot 548,222", "Here 455,238", "Player 516,267" }, Markers(host.Shows[2]));
        Assert.Equal(new[] { "Dot 425,226", "Dot 617,463", "Here 332,242", "Player 393,271" }, Markers(host.Shows[3]));
        Assert.Contains("\"mapZoom\": 0.06144", System.IO.File.ReadAllText(host.StorePath));
    }

    [Fact]
    public void MapIsOffWithNoMap()
    {
        // Once nomap is set, the open panel reports the map off, and the reopened panel falls back
        // to the Quick tab even when Tab_map is clicked.
        HostRun host = HostRun.Start(Map + "show\nserver nomap\ntype s\nshow\nopen Home\nclick Tab_map\nshow\n");
        Assert.Contains("* Map", host.Shows[0]);
        Assert.Contains("The map is off on this server.", host.Shows[1]);
        Assert.Contains("* Quick", host.Shows[2]);
    }
}
