/*
 * Tests for pinning, for linking the current portal through XPortal, for Ping, and for the
 * right-click menu. Results are checked in the store JSON file, in the "portals" listing written
 * to Output, or in the panel snapshots.
 */
using System.IO;
using System.Linq;
using Xunit;

// Jobs 8, 9 and 14: pinning, linking through XPortal, and the context menu.
public class PinLinkTests
{
    /// <summary>
    /// Returns the whole store file as text, so assertions match its indented JSON layout character
    /// for character.
    /// </summary>
    static string Store(HostRun host) => File.ReadAllText(host.StorePath);

    [Fact]
    public void PinButtonCtrlPPinMarkAndMenuPinAndUnpin()
    {
        // ctrl+P toggles Mill's pin off again. The two stored keys therefore come from the
        // PinHit#1 mark and from the menu's Pin on Swamp. Each key is a position written as
        // comma-separated coordinates.
        HostRun host = HostRun.Start(HostRun.World + "open Home\nkey ctrl+Alpha2\nclick Mill\nclick Pin\nshow\nkey ctrl+P\nclick PinHit#1\nrclick Swamp\nclick Pin\nshow\n");
        Assert.Contains("Unpin", HostRun.Lines(host.Shows[0]));
        Assert.Contains("\"pinned\": [\n        \"60,30,70\",\n        \"900,20,1500\"\n      ]", Store(host));
        // Choosing Pin in the menu also closes the menu.
        Assert.DoesNotContain("CtxMenu", host.Shows[1]);
    }

    [Fact]
    public void SixListedPinsAtMost()
    {
        string seven = string.Concat(Enumerable.Range(1, 7).Select(i => $"portal P{i} {i * 10} 0 0\n"));
        HostRun host = new HostRun();
        // The seeded pin "1,1,1" matches no portal. It stays in the store but takes no slot, so P1
        // to P6 fill the six slots and P7 is refused with the message.
        File.WriteAllText(host.StorePath, "{\"entries\":[{\"key\":\"player@world\",\"pinned\":[\"1,1,1\"]}]}");
        host.Run("portal Home 0 0 0\n" + seven + "load xportal\nload compass\nopen Home\nkey ctrl+Alpha2\n" + string.Concat(Enumerable.Range(1, 7).Select(i => $"click P{i}\nkey ctrl+P\n")) + "show\n");
        Assert.Contains("6 pins at most: unpin one first", host.Shows[0]);
        Assert.Contains("\"1,1,1\"", Store(host));
        Assert.Contains("\"60,0,0\"", Store(host));
        Assert.DoesNotContain("\"70,0,0\"", Store(host));
    }

    [Fact]
    public void PinsAreKeptPerCharacterAndWorld()
    {
        // Pins are stored under a character@world key, so changing either the character or the
        // world shows an empty pinned section.
        HostRun host = HostRun.Start("character Ann\nworld Midgard\n" + HostRun.World + "open Home\nclick Mill\nkey ctrl+P\n");
        // Each Run on the same host keeps the store file, and Shows then holds that run's
        // snapshots, so Shows[0] is the latest run's first show.
        host.Run("character Bob\nworld Midgard\n" + HostRun.World + "open Home\nshow\n");
        Assert.Contains("Nothing pinned yet.", host.Shows[0]);
        host.Run("character Ann\nworld Asgard\n" + HostRun.World + "open Home\nshow\n");
        Assert.Contains("Nothing pinned yet.", host.Shows[0]);
        host.Run("character Ann\nworld Midgard\n" + HostRun.World + "open Home\nshow\n");
        Assert.Contains("1 | Mill | 126 m", host.Shows[0]);
        Assert.Contains("\"key\": \"Ann@Midgard\"", Store(host));
    }

    [Fact]
    public void LinkSavesNameTargetAndDefaultThroughXPortal()
    {
        // The script renames Home to Base, selects Mill, ticks Default and links, which closes the
        // panel, so nothing is shown. A portal built afterwards links to Base, because Base was
        // made the default portal.
        HostRun host = HostRun.Start(HostRun.World + "open Home\nclick Home\ntype Base\nkey Return\nclick Mill\nclick Default\nclick Link\nshow\nportals\nportal New 5 5 5\nportals\n");
        Assert.Empty(host.Shows);
        Assert.Contains("Base at 0,30,0 -> Mill (default)", host.Output);
        Assert.Contains("New at 5,5,5 -> Base", host.Output);
    }

    [Fact]
    public void CancelChangesNothingAndDoubleClickLinks()
    {
        // Cancel throws away both the typed name and the selection, leaving Home unlinked. A
        // double click on a row links it at once.
        HostRun host = HostRun.Start(HostRun.World + "open Home\nclick Home\ntype Base\nclick Mill\nclick Cancel\nportals\nopen Home\ndclick Swamp\nportals\n");
        Assert.Contains("Home at 0,30,0 -> none", host.Output);
        Assert.Contains("Home at 0,30,0 -> Swamp", host.Output);
    }

    [Fact]
    public void PingPressesXPortalsButtonForARealTargetOnly()
    {
        // With no target selected the panel has no Ping button. Each Ping press appears as an
        // XPortal log line giving the portal's x and z.
        HostRun host = HostRun.Start(HostRun.World + "open Home\nshow\nclick Meadow\nclick Ping\nrclick Swamp\nclick Ping\nshow\n");
        Assert.DoesNotContain("Ping", host.Shows[0]);
        // A menu Ping selects the pinged portal, so the row and the bottom line show what Link acts on.
        Assert.Contains("> Swamp | 1.7 km", host.Shows[1]);
        Assert.Contains("1.7 km north-east", host.Shows[1]);
        Assert.Contains("[Info   :   XPortal] Ping: Meadow at 60, 70", host.Output);
        Assert.Contains("[Info   :   XPortal] Ping: Swamp at 900, 1500", host.Output);
    }

    [Fact]
    public void ContextMenuOffersPinPingLinkAndClosesOnEscOrOutside()
    {
        // Escape and a click on CtxBlocker both close the menu. Link chosen in the menu links
        // straight away, without a further confirm.
        HostRun host = HostRun.Start(HostRun.World + "open Home\nrclick Swamp\nshow\nkey Escape\nshow\nrclick Swamp\nclick CtxBlocker\nshow\nrclick Mill\nclick Link\nportals\n");
        // The menu's lines start at its CtxMenu header: the portal's name, then Pin, Ping and Link
        // in that order.
        string[] menu = HostRun.Lines(host.Shows[0]).SkipWhile(l => !l.StartsWith("CtxMenu")).ToArray();
        Assert.Equal(new[] { "Swamp", "Pin", "Ping", "Link" }, menu[1..]);
        Assert.DoesNotContain("CtxMenu", host.Shows[1]);
        Assert.Contains("Search portals", host.Shows[1]);
        Assert.DoesNotContain("CtxMenu", host.Shows[2]);
        Assert.Contains("Home at 0,30,0 -> Mill", host.Output);
    }

    [Fact]
    public void ContextMenuStaysInsideThePanel()
    {
        // Three pins make three tiles. Right-clicking the first and the third tile puts the menu
        // at x -307 and x 304, so it stays inside the panel at both edges.
        HostRun host = HostRun.Start(HostRun.World + "open Home\nclick Swamp\nkey ctrl+P\nclick Mill\nkey ctrl+P\nclick Mountain\nkey ctrl+P\nrclick Tile1\nshow\nrclick Tile3\nshow\n");
        Assert.Contains("CtxMenu -307,126", host.Shows[0]);
        Assert.Contains("CtxMenu 304,126", host.Shows[1]);
    }
}
