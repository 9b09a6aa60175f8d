/*
 * Drives the host with key, button and type commands and checks which row each show marks with ">
 * ", which tab carries "*", what XPortal logs and what the portals listing reports. Every test
 * starts its own host process through HostRun.Start. Pins opens Home and presses ctrl+P after
 * clicking each of A1 to E5, so in the shows those five rows carry a number before the name, while
 * F6 and G7 do not.
 */
using System.Linq;
using Xunit;

// Job 7: moving with keys and the gamepad; the name field keeps keys to itself.
public class KeysTests
{
    /// <summary>
    /// Single throws unless exactly one trimmed line starts with "&gt; ", so every show checked
    /// here must have one selected row.
    /// </summary>
    static string Selected(string show) => HostRun.Lines(show).Single(l => l.StartsWith("> "));

    const string Pins = "portal Home 0 0 0\nportal A1 10 0 0\nportal B2 20 0 0\nportal C3 30 0 0\nportal D4 40 0 0\nportal E5 50 0 0\nportal F6 60 0 0\nportal G7 70 0 0\nload xportal\nload compass\nopen Home\n"
        + "click A1\nkey ctrl+P\nclick B2\nkey ctrl+P\nclick C3\nkey ctrl+P\nclick D4\nkey ctrl+P\nclick E5\nkey ctrl+P\n";

    [Fact]
    public void ArrowsMoveByRowToTheNearestColumnAndAcross()
    {
        // Expected trail: Alpha3 then DownArrow lands on E5, row 5. A second DownArrow goes to the
        // unnumbered F6. UpArrow then LeftArrow end on D4. PageUp jumps to the first row, A1, and
        // PageDown to the last, G7.
        HostRun host = HostRun.Start(Pins + "key Alpha3\nkey DownArrow\nshow\nkey DownArrow\nshow\nkey UpArrow\nkey LeftArrow\nshow\nkey PageUp\nshow\nkey PageDown\nshow\n");
        Assert.Equal(new[] { "> 5 | E5 | 50 m", "> F6 | 60 m", "> 4 | D4 | 40 m", "> 1 | A1 | 10 m", "> G7 | 70 m" }, host.Shows.Select(Selected));
    }

    [Fact]
    public void LeftAndRightDoNothingWhileTyping()
    {
        // Distances are measured from the opened Home portal at 0,30,0. Meadow at 60,30,70 gives
        // about 92 m and Mill at 120,31,-40 about 126 m. With "m" typed, RightArrow must leave
        // Meadow selected; LeftArrow does nothing either, so only DownArrow moves on to Mill.
        HostRun host = HostRun.Start(HostRun.World + "open Home\ntype m\nkey RightArrow\nshow\nkey LeftArrow\nkey DownArrow\nshow\n");
        Assert.Equal("> Meadow | 92 m", Selected(host.Shows[0]));
        Assert.Equal("> Mill | 126 m", Selected(host.Shows[1]));
    }

    [Fact]
    public void CtrlDigitsAndBumpersSwitchTabs()
    {
        // The tab order read from these expectations is Quick, List, Map for ctrl+1 to ctrl+3.
        // Each bumper press steps one tab: Map, then List, then Quick going left, and back to List
        // going right.
        HostRun host = HostRun.Start(HostRun.World + "open Home\nkey ctrl+Alpha2\nshow\nkey ctrl+Alpha3\nshow\nbutton JoyTabLeft\nshow\nbutton JoyTabLeft\nshow\nbutton JoyTabRight\nshow\nkey ctrl+Alpha1\nshow\n");
        Assert.Equal(new[] { "* List", "* Map", "* List", "* Quick", "* List", "* Quick" }, host.Shows.Select(s => HostRun.Lines(s).First(l => l.StartsWith("* "))));
    }

    [Fact]
    public void GamepadMovesPinsPingsLinksAndCancels()
    {
        // Swamp at 900,20,1500 is about 1749 m from Home, shown as 1.7 km. The ping log names
        // Mill, the linked target, not the selected row. A then saves Meadow as the target. B
        // closes the reopened panel, so the last show prints no canvas, and both portals listings
        // report Home -> Meadow.
        HostRun host = HostRun.Start(HostRun.World + "link Home Mill\nopen Home\nbutton JoyDPadDown\nshow\nbutton XPortal_DropdownScrollUp\nbutton JoyButtonX\nbutton JoyButtonY\nbutton JoyDPadRight\nshow\nbutton JoyButtonA\nportals\nopen Home\nbutton JoyButtonB\nshow\nportals\n");
        Assert.Equal("> Swamp | 1.7 km", Selected(host.Shows[0]));
        Assert.Contains("[Info   :   XPortal] Ping: Mill at 120, -40", host.Output);
        Assert.Equal("> Meadow | 92 m", Selected(host.Shows[1]));
        Assert.Contains("1 | Mill | 126 m", host.Shows[1]);
        Assert.Equal(2, host.Shows.Length);
        Assert.Equal(2, host.Output.Split("Home at 0,30,0 -> Meadow").Length - 1);
    }

    [Fact]
    public void EnterInTheNameFieldReturnsFocusToTheSearch()
    {
        // After Return in the name field, "sw" lands in the search box, not the name. The second
        // Return links to Swamp, and the listing shows the saved name Base.
        HostRun host = HostRun.Start(HostRun.World + "open Home\nclick Home\ntype Base\nkey Return\ntype sw\nshow\nkey Return\nportals\n");
        string[] lines = HostRun.Lines(host.Shows[0]);
        Assert.Contains("Base", lines);
        Assert.Contains("sw", lines);
        Assert.Contains("Base at 0,30,0 -> Swamp", host.Output);
    }
}
