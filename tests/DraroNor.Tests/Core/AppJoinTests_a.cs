using DraroNor.Core;
using DraroNor.Core.Input;
using DraroNor.Core.Model;

namespace DraroNor.Tests.Core;

public class AppJoinTests_a
{
    [Fact]
    public void HoldingStillDuringAShapeToolDragKeepsTheChosenFigure()
    {
        using var data = new TempData();
        var c = new BoardController(new AppSettings(), new ButtonMap()) { BoardAspect = 2, ShapeTool = "circle" };
        c.Handle(new InkEvent(InkKind.Down, 1, 0.2, 0.2));
        c.Handle(new InkEvent(InkKind.Move, 1, 0.5, 0.6));

        // The view's hold timer fires for the mouse (key 50 + board) while the pen rests.
        Assert.False(c.SnapLive(51));
        c.Handle(new InkEvent(InkKind.Move, 1, 0.55, 0.65));
        c.Handle(new InkEvent(InkKind.Up, 1, 0.55, 0.65));

        var shape = Assert.IsType<StrokeObj>(Assert.Single(c.ActivePage.Objects));
        Assert.Equal("circle", shape.Shape);
        Assert.True(shape.Points.Length > 2);
    }
}
