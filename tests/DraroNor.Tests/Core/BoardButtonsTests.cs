/*
 * Checks that hardware buttons reach their actions through the ButtonMap. It also checks that the
 * map persists in Paths.ButtonMapFile and that the defaults return when the file cannot be read.
 */
using DraroNor.Core;
using DraroNor.Core.Input;
using DraroNor.Core.Protocol;

namespace DraroNor.Tests.Core;

public class BoardButtonsTests
{
    [Fact]
    public void BoardButtonReachesItsActionThroughTheDefaultMap()
    {
        using var data = new TempData();
        var c = new BoardController(new AppSettings(), new ButtonMap());
        var pressed = new List<BoardAction>();
        c.ButtonPressed += (_, a) => pressed.Add(a);
        c.UiAction += a => pressed.Add(a);

        c.Handle(new InkEvent(InkKind.Button, 1, 0, 0, HardwareButtons.Red));
        c.Handle(new InkEvent(InkKind.Button, 1, 0, 0, HardwareButtons.Vote));

        Assert.Equal(1, c.ActiveSlot);
        // Every press raises ButtonPressed. Vote is also raised through UiAction and so appears
        // twice, while Slot2 is handled inside the controller and selects slot 1.
        Assert.Equal(new[] { BoardAction.Slot2, BoardAction.Vote, BoardAction.Vote }, pressed);
    }

    [Fact]
    public void ButtonMapSurvivesSaveAndLoadAndFallsBackWhenBroken()
    {
        using var data = new TempData();
        var m = new ButtonMap();
        m.Map[HardwareButtons.Home] = BoardAction.Undo;
        m.Save();
        Assert.Equal(BoardAction.Undo, ButtonMap.Load().Resolve(HardwareButtons.Home));
        // A code with no mapping resolves to None.
        Assert.Equal(BoardAction.None, ButtonMap.Load().Resolve(999));

        File.WriteAllText(Paths.ButtonMapFile, "{ broken");
        // An unreadable file gives the default map, in which Home is Menu.
        Assert.Equal(BoardAction.Menu, ButtonMap.Load().Resolve(HardwareButtons.Home));
    }
}
