/*
 * Tests of the compass panel as a whole: it takes over from the XPortal panel while open, sizes
 * itself to the screen, obeys server rules and fills its bottom line. Each test feeds HostRun a
 * newline-separated script of commands, then checks the captured Shows snapshots, the Output log
 * or the rewritten config file.
 */
using System.Linq;
using Xunit;

// Jobs 2, 12, 13 and 15: opening and closing, the panel's size, the server's rules, the bottom line.
public class PanelTests
{
    [Fact]
    public void OpenReplacesXPortalsPanelAndCloseGivesItBack()
    {
        // The script has four show commands but Shows ends with two entries, so shows taken with
        // no panel open add nothing. The two snapshots come from the first and the last open, and
        // they must match exactly: a Cancel or a close leaves no trace.
        HostRun host = HostRun.Start(HostRun.World + "link Home Mill\nopen Home\nshow\nclick Cancel\nshow\nopen Home\nclose\nshow\nopen Home\nshow\nquit\n");
        string[] open = HostRun.Lines(host.Shows[0]);
        Assert.Equal(2, host.Shows.Length);
        Assert.StartsWith("== PortalCompassCanvas", open[0]);
        Assert.Contains("Home", open);
        Assert.Contains("4 portals", open);
        // The "> " prefix marks the selected row, and Home is linked to Mill, so Mill starts
        // selected.
        Assert.Contains("> Mill | 126 m", open);
        Assert.Contains("Meadow | 92 m", open);
        Assert.Contains("Swamp | 1.7 km", open);
        Assert.Contains("Mountain | 2.4 km", open);
        Assert.DoesNotContain("OK", open);
        Assert.Equal(host.Shows[0], host.Shows[1]);
        Assert.DoesNotContain("!", host.Output);
    }

    [Fact]
    public void AnOpenXPortalPanelIsTakenOver()
    {
        // XPortal is loaded and its panel opened before the compass loads; after one wait the
        // compass panel replaces it. Mill is never linked, so the bottom line reports no
        // destination.
        HostRun host = HostRun.Start("portal Home 0 0 0\nportal Mill 10 0 10\nload xportal\nopen Home\nshow\nload compass\nwait 1\nshow\n");
        Assert.StartsWith("== XPortal_Canvas", host.Shows[0]);
        Assert.StartsWith("== PortalCompassCanvas", host.Shows[1]);
        Assert.Contains("No destination: this portal leads nowhere", host.Shows[1]);
    }

    [Fact]
    public void ScaleFollowsScreenGuiScaleAndSizeWithinTheScreen()
    {
        HostRun host = new HostRun();
        // The config is written before Run, asking for a size of 3; the rewritten config holds 1.6
        // instead.
        System.IO.File.WriteAllText(System.IO.Path.Combine(host.Dir, "com.quavatro.portalpicker.cfg"), "[Panel]\nSize = 3\n");
        host.Run(HostRun.World + "open Home\nshow\nscreen 3840 2160\nguiscale 0.5\nwait 1\nshow\nscreen 1280 720\nguiscale 1\nwait 1\nshow\nscreen 8 8\nwait 1\nshow\n");
        Assert.Contains("Size = 1.6", host.Cfg);
        // Substring(23) cuts the scale text out of each snapshot's first line. The 3840 by 2160
        // screen at gui scale 0.5 gives 1.60, the stored size, and an 8 by 8 screen gives 0.10.
        Assert.Equal(new[] { "(scale 1.44)", "(scale 1.60)", "(scale 0.96)", "(scale 0.10)" }, host.Shows.Select(s => s.Split('\n')[0].Substring(23)));
    }

    [Fact]
    public void HiddenDistanceHidesDistancesNearestAndTheMap()
    {
        // The regex rejects any digit followed by a unit, so no distance may appear. After
        // ctrl+Alpha3 and then ctrl+Alpha2 the panel is on the List tab, marked with "*", and its
        // Nearest chip is gone.
        HostRun host = HostRun.Start("server hidedistance\n" + HostRun.World + "link Home Mill\nopen Home\nshow\nkey ctrl+Alpha3\nkey ctrl+Alpha2\nshow\n");
        Assert.DoesNotMatch(@"\d (m|km)\b", host.Shows[0]);
        Assert.DoesNotContain("NEAREST", host.Shows[0]);
        Assert.Contains("Ping", host.Shows[0]);
        Assert.Contains("* List", host.Shows[1]);
        Assert.Contains("> Mill", HostRun.Lines(host.Shows[1]));
        Assert.DoesNotContain("Nearest", host.Shows[1]);
        Assert.DoesNotContain("km", host.Shows[1]);
    }

    [Theory]
    [InlineData("noping")]
    [InlineData("nomap")]
    public void PingIsHiddenByTheServer(string rule)
    {
        // Split("Mill").Last() keeps only the text after the last "Mill", which is the right-click
        // menu, so Link must appear there while Ping appears nowhere.
        HostRun host = HostRun.Start("server " + rule + "\n" + HostRun.World + "link Home Mill\nopen Home\nshow\nrclick Mill\nshow\n");
        Assert.DoesNotContain("Ping", host.Shows[0]);
        Assert.Contains("Link", host.Shows[1].Split("Mill").Last());
        Assert.DoesNotContain("Ping", host.Shows[1]);
    }

    [Fact]
    public void BottomLineGivesDistanceDirectionAndLastUse()
    {
        HostRun host = HostRun.Start(HostRun.World + "portal Near 30 30 0\nlink Mill Meadow\nopen Home\nshow\nclick Meadow\nshow\nclick Near\nshow\nteleport Mill\nopen Home\nclick Meadow\nshow\nhover Default\nshow\n");
        Assert.Contains("No destination: this portal leads nowhere", host.Shows[0]);
        Assert.Contains("92 m north-east", host.Shows[1]);
        // For the nearby Near portal the bottom line holds only "30 m" on its own line, with no
        // direction word.
        Assert.Contains("\n      30 m\n", host.Shows[2]);
        // Teleporting through Mill, which links to Meadow, is what gives Meadow its "last used
        // just now".
        Assert.Contains("92 m north-east · last used just now", host.Shows[3]);
        Assert.DoesNotContain("When this box is on", host.Shows[3]);
        Assert.Contains("When this box is on, this portal is the default portal.", host.Shows[4]);
    }
}
