/*
 * Checks how the plugin starts up. With XPortal loaded, it logs its start line, writes its config
 * with the Panel section and shows its own canvas. Loaded before XPortal, it binds once XPortal
 * appears. With no XPortal at all, it waits, then gives up and leaves XPortal's own panel in use.
 */
using Xunit;

// Job 1: loading on top of XPortal, early or late, or staying off without it.
public class LoadTests
{
    [Fact]
    public void LoadsOnTopOfXPortalAndBindsItsConfig()
    {
        HostRun host = HostRun.Start(HostRun.World + "open Home\nshow\n");
        Assert.Contains("[Info   :Portal Compass] Portal Compass 1.0.0 on top of XPortal.", host.Output);
        Assert.Contains("[Panel]", host.Cfg);
        Assert.Contains("Size = 1", host.Cfg);
        Assert.Contains("# Acceptable value range: From 0.6 to 1.6", host.Cfg);
        Assert.Contains("Rows per scroll step = 4", host.Cfg);
        Assert.StartsWith("== PortalCompassCanvas", host.Shows[^1]);
    }

    [Fact]
    public void XPortalLoadedLaterIsBoundOnARetry()
    {
        // XPortal arrives 30 seconds after the plugin, well inside the waiting time.
        HostRun host = HostRun.Start("portal Home 0 0 0\nportal Mill 10 0 10\nload compass\nwait 30\nload xportal\nwait 2\nopen Home\nshow\n");
        Assert.Contains("on top of XPortal", host.Output);
        Assert.StartsWith("== PortalCompassCanvas", host.Shows[^1]);
    }

    [Fact]
    public void WithoutXPortalGivesUpAfter120SecondsAndLeavesXPortalsPanel()
    {
        HostRun host = HostRun.Start("load compass\nwait 119\n");
        Assert.DoesNotContain("never started", host.Output);
        // Same folder, new process: 119 seconds brought no error, but 121 does, and XPortal's
        // six-line panel is the only canvas shown.
        host.Run("portal Home 0 0 0\nportal Mill 10 0 10\nload compass\nwait 121\nload xportal\nopen Home\nshow\nquit\n");
        Assert.Contains("[Error  :Portal Compass] XPortal never started. Portal Compass stays off.", host.Output);
        Assert.Single(host.Shows);
        Assert.Equal(new[] { "== XPortal_Canvas (scale 1.00)", "XPortal", "(none)", "Home", "Default portal", "OK", "Cancel" }, HostRun.Lines(host.Shows[0]));
        Assert.Contains("Size = 1", host.Cfg);
    }
}
