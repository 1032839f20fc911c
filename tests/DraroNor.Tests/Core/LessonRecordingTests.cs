/*
 * Tests that a lesson recorded on a board controller replays into an equivalent board. Each test
 * draws through the shared Board, Draw and Line helpers between StartLessonRecording and
 * StopLessonRecording. It then gives the note's Journal to a fresh JournalPlayer and compares what
 * the player's own controller holds. The cases cover pages and tools, the laser, both kinds of
 * wipe, separate boards, page turns, shape figures and an empty recording. Every test opens a
 * TempData scope before it builds the board.
 */
using DraroNor.Core;
using DraroNor.Core.Input;
using DraroNor.Core.Model;
using static DraroNor.Tests.Core.DrawingTests;

namespace DraroNor.Tests.Core;

public class LessonRecordingTests
{
    /// <summary>
    /// Builds a player for the journal and runs the optional callback before PlayAsync, so handlers
    /// attached to the player's controller are in place for every replayed event. It then plays
    /// through with a clock function that always returns 1000, an empty second callback and no
    /// cancellation, and returns the player so tests can inspect p.Ctl and p.PositionMs.
    /// </summary>
    static async Task<JournalPlayer> Replay(Journal j, Action<JournalPlayer>? before = null)
    {
        var p = new JournalPlayer(j);
        before?.Invoke(p);
        await p.PlayAsync(() => 1000, () => { }, CancellationToken.None);
        return p;
    }

    [Fact]
    public async Task RecordedLessonReplaysPagesPenAndHighlighter()
    {
        using var d = new TempData();
        var c = Board();
        c.StartLessonRecording();
        Draw(c, 0, Line(0.1, 0.1, 0.5, 0.1));
        c.Execute(BoardAction.NewPage);
        c.Execute(BoardAction.Highlighter);
        Draw(c, 0, Line(0.1, 0.5, 0.5, 0.5));
        c.StopLessonRecording();
        Assert.False(c.IsRecordingLesson);

        // Replay must give two pages, with identical points on page one and a highlighter stroke
        // of width 18 on page two. The player must also end at the journal's full DurationMs.
        var p = await Replay(c.Note.Journal!);
        var pages = p.Ctl.Note.Board1;
        Assert.Equal(2, pages.Count);
        Assert.Equal(c.Note.Board1[0].Strokes.Single().Points, pages[0].Strokes.Single().Points);
        var hl = pages[1].Strokes.Single();
        Assert.Equal((ToolKind.Highlighter, 18.0), (hl.Tool, hl.Width));
        Assert.Equal(c.Note.Journal!.DurationMs, p.PositionMs);
    }

    [Fact]
    public async Task LaserMovesReplayAsTheLaserAndLeaveNothingOnThePage()
    {
        using var d = new TempData();
        var c = Board();
        c.StartLessonRecording();
        c.Execute(BoardAction.Laser);
        Draw(c, 0, Line(0.1, 0.1, 0.5, 0.1));
        c.StopLessonRecording();
        Assert.Empty(c.ActivePage.Objects);

        int dots = 0;
        // The handler is attached through the before callback, so it counts Laser events raised
        // during playback; at least one must arrive while the page stays empty.
        var p = await Replay(c.Note.Journal!, p => p.Ctl.Laser += (_, _) => dots++);
        Assert.Empty(p.Ctl.ActivePage.Objects);
        Assert.True(dots > 0);
    }

    [Fact]
    public async Task EraserToolWipesReplayLikeHandWipes()
    {
        using var d = new TempData();
        var c = Board();
        c.StartLessonRecording();
        Draw(c, 0, Line(0.1, 0.2, 0.9, 0.2));
        Draw(c, 0, Line(0.1, 0.6, 0.9, 0.6));
        c.Execute(BoardAction.Eraser);
        Draw(c, 0, Line(0.5, 0.1, 0.5, 0.3));
        // A touch with Contact 0.05 at (0.5, 0.6) lies on the second line, as the eraser stroke at
        // x 0.5 lies across the first; four objects are expected afterwards, and replay must reach
        // the same count.
        c.Handle(new InkEvent(InkKind.Down, 1, 0.5, 0.6, Contact: 0.05));
        c.Handle(new InkEvent(InkKind.Up, 1, 0.5, 0.6));
        c.StopLessonRecording();
        Assert.Equal(4, c.ActivePage.Objects.Count);

        var p = await Replay(c.Note.Journal!);
        Assert.Equal(4, p.Ctl.ActivePage.Objects.Count);
    }

    [Fact]
    public async Task TwoSeparateBoardsReplayOnTheirOwnBoards()
    {
        using var d = new TempData();
        // Dual mode with the boards kept apart: the ink below lands on Board2's first page, and
        // replay must put it there too while Board1 stays empty.
        var c = Board(s => { s.DualMode = true; s.JoinedBoards = false; });
        c.StartLessonRecording();
        foreach (var (k, x) in new[] { (InkKind.Down, 0.1), (InkKind.Move, 0.3), (InkKind.Up, 0.5) })
            c.Handle(new InkEvent(k, 2, x, 0.4));
        c.StopLessonRecording();
        Assert.Single(c.Note.Board2[0].Strokes);

        var p = await Replay(c.Note.Journal!);
        Assert.Empty(p.Ctl.Note.Board1[0].Objects);
        Assert.Single(p.Ctl.Note.Board2[0].Strokes);
    }

    [Fact]
    public async Task PageTurnsReplayOnThePagesTheyTurnedTo()
    {
        using var d = new TempData();
        var c = Board();
        c.StartLessonRecording();
        Draw(c, 0, Line(0.1, 0.1, 0.5, 0.1));
        c.Execute(BoardAction.NewPage);
        Draw(c, 0, Line(0.1, 0.5, 0.5, 0.5));
        c.Execute(BoardAction.PrevPage);
        Draw(c, 0, Line(0.1, 0.8, 0.5, 0.8));
        // GoTo(1, 1) returns to page index 1 of board 1 after the PrevPage; replay must match the
        // stroke count of every page and leave Cur[1] at 1.
        c.GoTo(1, 1);
        Draw(c, 0, Line(0.1, 0.3, 0.5, 0.3));
        c.StopLessonRecording();

        var p = await Replay(c.Note.Journal!);
        Assert.Equal(c.Note.Board1.Select(g => g.Strokes.Count()), p.Ctl.Note.Board1.Select(g => g.Strokes.Count()));
        Assert.Equal(1, p.Ctl.Cur[1]);
    }

    [Fact]
    public async Task AShapeToolFigureReplaysAsThatFigure()
    {
        using var d = new TempData();
        var c = Board();
        // The shape tool is set before recording starts, and the replayed stroke must still carry
        // Shape "rect" with the same points.
        c.ShapeTool = "rect";
        c.StartLessonRecording();
        Draw(c, 0, Line(0.2, 0.2, 0.5, 0.5));
        c.StopLessonRecording();

        var p = await Replay(c.Note.Journal!);
        var (made, replayed) = (c.ActivePage.Strokes.Single(), p.Ctl.ActivePage.Strokes.Single());
        Assert.Equal("rect", replayed.Shape);
        Assert.Equal(made.Points, replayed.Points);
    }

    [Fact]
    public async Task AHandWipeReplaysWithTheHandsSize()
    {
        using var d = new TempData();
        var c = Board();
        c.StartLessonRecording();
        Draw(c, 0, Line(0.1, 0.5, 0.9, 0.5, 40));
        c.Handle(new InkEvent(InkKind.Down, 1, 0.5, 0.5, Contact: 0.12));
        c.Handle(new InkEvent(InkKind.Up, 1, 0.5, 0.5));
        c.StopLessonRecording();

        var p = await Replay(c.Note.Journal!);
        // Compares the x extent of every remaining stroke, so a wipe replayed with a different
        // contact size would leave pieces of other lengths.
        var pieces = (BoardController b) => b.ActivePage.Strokes.Select(s => (s.Points.Min(q => q.X), s.Points.Max(q => q.X)));
        Assert.Equal(pieces(c), pieces(p.Ctl));
    }

    [Fact]
    public void AnEmptyRecordingLeavesTheNoteWithNoJournal()
    {
        using var d = new TempData();
        var c = Board();
        // A journal with one event is put in place first; starting and stopping with nothing
        // recorded must leave Journal null, not keep the earlier one.
        c.Note.Journal = new Journal { Events = { new JEvent(0, "a", 0, 0, 0, 0, null, 0, 0, (int)BoardAction.NewPage) } };
        c.StartLessonRecording();
        c.StopLessonRecording();
        Assert.Null(c.Note.Journal);
    }
}
