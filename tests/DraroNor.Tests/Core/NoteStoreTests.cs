/*
 * Checks NoteStore: a save-and-load round trip, import of older board zip files, refusal of
 * unreadable or newer notes while ReadMeta still lists them, and the merging of two boards into a
 * joined spread on load. Zip builds the test archives, and Open picks import or load as the app
 * does.
 */
using System.IO.Compression;
using DraroNor.Core;
using DraroNor.Core.Model;
using DraroNor.Core.Storage;
using static DraroNor.Tests.Core.DrawingTests;

namespace DraroNor.Tests.Core;

public class NoteStoreTests
{
    static Note Open(string p) => NoteStore.IsLegacy(p) ? NoteStore.ImportLegacy(p) : NoteStore.Load(p);   // as the app's Open

    /// <summary>
    /// Writes each entry's text into a new zip at dir/name and returns the path.
    /// </summary>
    static string Zip(string dir, string name, params (string entry, string text)[] entries)
    {
        var p = Path.Combine(dir, name);
        using var z = ZipFile.Open(p, ZipArchiveMode.Create);
        foreach (var (e, t) in entries) using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write(t);
        return p;
    }

    [Fact]
    public void SavedNoteOpensWithItsPagesObjectsAssetsAndJournal()
    {
        using var d = new TempData();
        var c = Board();
        c.StartLessonRecording();
        Draw(c, 0, Line(0.1, 0.1, 0.5, 0.1));
        c.StopLessonRecording();
        var n = c.Note;
        n.Name = "Lesson"; n.ClassName = "7B"; n.Background = BackgroundKind.Whiteboard;
        n.CustomBackground = new byte[] { 1, 2 };
        // The extension ".PNG" is stored as "png"; the second asset is on no object, so only the
        // first id must survive the save.
        var aid = n.AddAsset(new byte[] { 9, 9, 9 }, ".PNG");
        n.AddAsset(new byte[] { 7 }, "png");                      // used nowhere: not written
        n.Board1[0].Add(new ImageObj { AssetId = aid, X = 0.5, Rotation = 30, Locked = true });
        n.Board1[0].Add(new TextObj { Text = "note", Sticky = true, FontSize = 20 });
        n.Board1[0].Add(new StrokeObj { Shape = "circle", Points = new[] { new Pt(0.25, 0.125) } });
        n.Board2[0].Template = "grid";
        var path = Path.Combine(d.Dir, "a" + NoteStore.Extension);
        NoteStore.Save(n, path);
        Assert.False(n.Dirty);

        var m = Open(path);
        Assert.Equal((n.Id, "Lesson", "7B", BackgroundKind.Whiteboard, "grid"), (m.Id, m.Name, m.ClassName, m.Background, m.Board2[0].Template));
        // Compares the middle objects directly; the first stroke's points are checked after
        // rounding to 4 decimals, and the circle is compared with Points nulled because record
        // equality compares arrays by reference.
        Assert.Equal(n.Board1[0].Objects.Skip(1).SkipLast(1), m.Board1[0].Objects.Skip(1).SkipLast(1));
        Assert.Equal(((StrokeObj)n.Board1[0].Objects[^1]) with { Points = null! }, ((StrokeObj)m.Board1[0].Objects[^1]) with { Points = null! });
        Assert.Equal(n.Board1[0].Strokes.First().Points.Select(p => Math.Round(p.X, 4)), m.Board1[0].Strokes.First().Points.Select(p => p.X));
        Assert.Equal(new byte[] { 1, 2 }, m.CustomBackground);
        Assert.Equal(new[] { aid }, m.Assets.Keys);
        Assert.Equal("png", m.Assets[aid].Ext);
        Assert.Equal(n.Journal!.Events, m.Journal!.Events);
        // Undo history is not saved, and ReadMeta must report 2 pages (one per board) and Legacy
        // false.
        Assert.False(m.Board1[0].CanUndo);
        Assert.Equal(new NoteStore.NoteMeta(path, "Lesson", "7B", File.GetLastWriteTime(path), 2, false), NoteStore.ReadMeta(path));
    }

    [Fact]
    public void OldDigitalBoardZipIsImportedAsBackgroundPages()
    {
        using var d = new TempData();
        // Expected result: the name comes from the file name, Board1 has one page and Board2 two,
        // each background image is locked and marked IsBackground, and the JPG extension is
        // lowercased.
        var p = Zip(d.Dir, "old.zip", ("b/1-a.png", "x"), ("b/2-a.png", "y"), ("b/board2/c.JPG", "z"), ("readme.txt", "t"));
        Assert.True(NoteStore.IsLegacy(p));
        Assert.True(NoteStore.ReadMeta(p).Legacy);
        var n = Open(p);
        Assert.Equal(("old", 1, 2), (n.Name, n.Board1.Count, n.Board2.Count));
        var bg = Assert.IsType<ImageObj>(Assert.Single(n.Board1[0].Objects));
        Assert.True(bg.IsBackground && bg.Locked);
        Assert.Equal("jpg", n.Assets[((ImageObj)n.Board2[1].Objects[0]).AssetId].Ext);

        // IsLegacy is true for any zip that is not a note, but Load refuses such a zip with
        // InvalidDataException.
        var foreign = Zip(d.Dir, "f.zip", ("content.xml", "<other/>"));
        Assert.True(NoteStore.IsLegacy(foreign));
        Assert.Throws<InvalidDataException>(() => NoteStore.Load(foreign));
    }

    [Fact]
    public void LoadRefusesNewerSchemasAndDamagedFilesStillListInThePicker()
    {
        using var d = new TempData();
        // A version above the supported one is refused, while a note with no version and only
        // board index 2 still loads with one page per board and its file name.
        var newer = Zip(d.Dir, "n.sbnote", ("content.xml", "<note version=\"9\"/>"));
        Assert.Throws<InvalidDataException>(() => NoteStore.Load(newer));
        var bare = NoteStore.Load(Zip(d.Dir, "o.sbnote", ("content.xml", "<note><board index=\"2\"><page/></board></note>")));
        Assert.Equal(("o", 1, 1), (bare.Name, bare.Board1.Count, bare.Board2.Count));

        // A file that is not a zip is not legacy; ReadMeta still returns its file name with 0
        // pages, so the picker can list it.
        var junk = Path.Combine(d.Dir, "j.sbnote");
        File.WriteAllText(junk, "not a zip");
        Assert.False(NoteStore.IsLegacy(junk));
        Assert.Equal(("j", 0, false), (NoteStore.ReadMeta(junk).Name, NoteStore.ReadMeta(junk).Pages, NoteStore.ReadMeta(junk).Legacy));
    }

    [Fact]
    public void JoinedBoardMergesTwoBoardsIntoHalfPagesOnLoad()
    {
        using var d = new TempData();
        var n = new Note();
        n.Board1[0].Add(new StrokeObj { Points = new[] { new Pt(0.4, 0.5) } });
        n.Board2[0].Add(new TextObj { X = 0.4, W = 0.2 });
        n.Board2.Add(new Page { Template = "lines" });
        // Joined mode halves Board1 into the left half (x 0.4 becomes 0.2) and Board2 into the
        // right (X 0.4, W 0.2 becomes 0.5 + 0.2 = 0.7, W 0.1); Board2's extra page becomes
        // Board1[1]. A second merge returns false.
        var c = Board(s => { s.DualMode = true; s.JoinedBoards = true; s.BoardsSwapped = false; });
        c.LoadNote(n);
        Assert.Equal(2, c.Note.Board1.Count);
        Assert.Equal(new Pt(0.2, 0.5), ((StrokeObj)c.Note.Board1[0].Objects[0]).Points[0]);
        Assert.Equal((0.7, 0.1), (((TextObj)c.Note.Board1[0].Objects[1]).X, ((TextObj)c.Note.Board1[0].Objects[1]).W));
        Assert.Equal("lines", c.Note.Board1[1].Template);
        Assert.False(Spreads.MergeSeparateBoards(c.Note, false));
    }
}
