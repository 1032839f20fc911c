/*
 * Checks that background and colour choices on a BoardController change the pen slots and persist
 * through AppSettings.Load. Board and Draw come from DrawingTests, and each test runs inside a
 * TempData scope.
 */
using DraroNor.Core;
using DraroNor.Core.Model;
using static DraroNor.Tests.Core.DrawingTests;

namespace DraroNor.Tests.Core;

public class BackgroundColourTests
{
    [Fact]
    public void BackgroundAndPenColourAreSetAndSaved()
    {
        using var d = new TempData();
        var c = Board();
        // NextBoard only reports the next kind in the cycle; SetBackground is what applies it.
        c.SetBackground(c.NextBoard());                  // green → black
        Assert.Equal(BackgroundKind.Blackboard, c.Note.Background);
        c.SetBackground(c.NextBoard());                  // black → white: the white pen turns black
        // On the whiteboard, the white pen in slot 0 is switched to black, and the new background
        // is saved.
        Assert.Equal(("#FF000000", BackgroundKind.Whiteboard), (c.Settings.Slots[0].Color, AppSettings.Load().Background));
        // After white, the cycle comes back to green.
        Assert.Equal(BackgroundKind.Greenboard, c.NextBoard());
        // Pure leaves the black pen as it is; the switch back to green is what restores white.
        c.SetBackground(BackgroundKind.Pure);            // only black and green boards turn it white again
        c.SetBackground(BackgroundKind.Greenboard);
        Assert.Equal("#FFFFFFFF", c.Settings.Slots[0].Color);

        // The colour picked while slot 7 is selected is saved in Slots[2] and heads the recent
        // list.
        c.SelectSlot(7);
        c.SetActiveColor("#FF00FF00");
        var saved = AppSettings.Load();
        Assert.Equal(("#FF00FF00", "#FF00FF00"), (saved.Slots[2].Color, saved.RecentColors[0]));
    }

    [Fact]
    public void ColourRecoloursTheSelectionOrTurnsALaserSlotBackIntoAPen()
    {
        using var d = new TempData();
        var c = Board();
        Draw(c, 0, Line(0.1, 0.1, 0.5, 0.1));
        c.AddObject(new TextObj { Text = "t", Sticky = true }, false);
        c.AddObject(new TextObj { Text = "u" }, false);
        c.SelectAll();
        // With a selection, the colour goes to the selected objects instead of the slot. The
        // stroke and the plain text take Color, the sticky text takes Fill, and slot 0 stays
        // white.
        c.SetActiveColor("#FF0000FF");
        var o = c.ActivePage.Objects;
        Assert.Equal(("#FF0000FF", "#FF0000FF", "#FF0000FF"), (((StrokeObj)o[0]).Color, ((TextObj)o[1]).Fill, ((TextObj)o[2]).Color));
        Assert.Equal("#FFFFFFFF", c.Slot.Color);

        c.SelectSlot(1);
        // A colour chosen while the slot holds the laser turns the slot back into a pen in that
        // colour.
        c.Slot.Tool = ToolKind.Laser;
        c.SetActiveColor("#FF123456");
        Assert.Equal((ToolKind.Pen, "#FF123456"), (c.Tool, c.Slot.Color));
    }

    [Fact]
    public void RecentColoursHoldTwelveNewestFirstWithoutRepeats()
    {
        using var d = new TempData();
        var c = Board();
        for (int i = 0; i < 14; i++) c.SetActiveColor($"#FF0000{i:X2}");
        // After the 14 colours 00 to 0D, the list holds 0D down to 02. Choosing 05 again moves it
        // to the front instead of adding a copy.
        c.SetActiveColor("#FF000005");
        var r = c.Settings.RecentColors;
        Assert.Equal(12, r.Count);
        Assert.Equal(new[] { "#FF000005", "#FF00000D", "#FF00000C" }, r.Take(3));
        Assert.Single(r, x => x == "#FF000005");
    }
}
