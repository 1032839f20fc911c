using System.IO.Compression;
using DraroNor.Core;
using DraroNor.Core.Input;
using DraroNor.Core.Model;
using DraroNor.Core.Storage;

namespace DraroNor.Tests.Core;

/// <summary>Lesson replay and opening old notes, as the board app's menu and history reach them.</summary>
public class AppJoinTests_b
{
    static void Line(BoardController c, int board, double x0, double x1, double y)
    {
        c.Handle(new InkEvent(InkKind.Down, board, x0, y));
        for (var i = 1; i <= 10; i++) c.Handle(new InkEvent(InkKind.Move, board, x0 + (x1 - x0) * i / 10, y));
        c.Handle(new InkEvent(InkKind.Up, board, x1, y));
    }

    static async Task<BoardController> Replay(Journal j)
    {
        var p = new JournalPlayer(j);
        await p.PlayAsync(() => 1000, () => { }, CancellationToken.None);
        return p.Ctl;
    }

    [Fact]
    public async Task RecordedLessonOnTwoBoardsReplaysOnBothBoards()
    {
        using var d = new TempData();
        var c = new BoardController(new AppSettings { DualMode = true, JoinedBoards = false }, new ButtonMap());
        c.StartLessonRecording();
        Line(c, 1, 0.2, 0.4, 0.3);
        Line(c, 2, 0.5, 0.7, 0.6);
        c.StopLessonRecording();

        var r = await Replay(c.Note.Journal!);
        Assert.Single(r.Note.Board1[0].Objects);
        Assert.Single(r.Note.Board2[0].Objects);
    }

    [Fact]
    public async Task ReplayShowsWhatTheEraserTookAndLeavesNoLaserInk()
    {
        using var d = new TempData();
        var c = new BoardController(new AppSettings { DualMode = false }, new ButtonMap());
        c.StartLessonRecording();
        Line(c, 1, 0.50, 0.52, 0.5);
        c.Execute(BoardAction.Laser);
        Line(c, 1, 0.1, 0.3, 0.2);
        c.Execute(BoardAction.Eraser);
        Line(c, 1, 0.45, 0.57, 0.5);
        c.StopLessonRecording();
        Assert.Empty(c.Note.Board1[0].Objects);

        var r = await Replay(c.Note.Journal!);
        Assert.Empty(r.Note.Board1[0].Objects);
    }

    [Fact]
    public void UndoOnANewNoteDoesNotBringBackAPageDeletedFromTheOldOne()
    {
        using var d = new TempData();
        var c = new BoardController(new AppSettings { DualMode = false }, new ButtonMap());
        Line(c, 1, 0.2, 0.4, 0.3);
        c.AddPageAfterCurrent();
        c.DeletePage(1, 0);
        c.NewNote();

        c.Execute(BoardAction.Undo);
        Assert.Single(c.Note.Board1);
        Assert.True(c.Note.Board1[0].IsEmpty);
    }

    [Fact]
    public void ImageZipWithoutManifestOpensAsLegacyImport()
    {
        using var d = new TempData();
        var zip = Path.Combine(d.Dir, "old.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var s = z.CreateEntry("1-01.png").Open())
            s.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });

        Assert.True(NoteStore.ReadMeta(zip).Legacy);
        Assert.True(NoteStore.IsLegacy(zip));
        Assert.IsType<ImageObj>(Assert.Single(NoteStore.ImportLegacy(zip).Board1[0].Objects));
    }
}
