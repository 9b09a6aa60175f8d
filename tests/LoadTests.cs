using Xunit;

public class LoadTests
{
    [Fact]
    public void WithoutXPortalGivesUpAfter120Seconds()
    {
        HostRun host = new HostRun().Run("load compass\nwait 119\nshow\n");
        Assert.DoesNotContain("never started", host.Output);
        host.Run("load compass\nwait 121\nquit\n");
        Assert.Contains("[Error  :Portal Compass] XPortal never started. Portal Compass stays off.", host.Output);
        Assert.Contains("Size = 1", host.Cfg);
        Assert.Contains("Rows per scroll step = 4", host.Cfg);
    }
}
