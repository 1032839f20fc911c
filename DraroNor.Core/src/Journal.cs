using DraroNor.Core.Input;
using DraroNor.Core.Model;

namespace DraroNor.Core;

/// <summary>
/// One recorded event. The "K" field decides the payload: "i" = an ink/pen event replayed through
/// <see cref="BoardController.Handle"/>; "a" = a discrete board command replayed through
/// <see cref="BoardController.Execute"/>; "p" = page I of board B picked, replayed through
/// <see cref="BoardController.GoTo"/>.
/// Colours, widths, the tool, the gallery shape, a hand's contact size and which board are carried
/// per-event rather than reconstructed from the board's state, so playback reproduces every stroke
/// exactly.
/// </summary>
public sealed record JEvent(int T, string K, int B, int I, double X, double Y, string? C, double W, int Tool, int A,
    string? Shape = null, double Contact = 0);

/// <summary>
/// Timed recording of board interactions. It holds the event list and the board geometry and
/// look it was recorded against; <see cref="JournalPlayer"/> replays it on a real
/// <see cref="BoardController"/>.
/// </summary>
public sealed class Journal
{
    /// <summary>
    /// Elapsed counts from this start time, which Start sets.
    /// </summary>
    private DateTime _t0;
    public List<JEvent> Events { get; set; } = new();
    /// <summary>Board aspect ratio the strokes were drawn against (0..1 normalised, so only the
    /// aspect matters for a faithful replay). Defaults to a square.</summary>
    public double Aspect { get; set; } = 1.0;
    /// <summary>Whether the recorded session was in Dual-Board mode — replay reconstructs the same.</summary>
    public bool Dual { get; set; } = true;
    /// <summary>The recorded board's background — replayed board looks the same as the teacher saw.</summary>
    public string Background { get; set; } = nameof(BackgroundKind.Greenboard);
    public string PureColor { get; set; } = "#FF1E3A5F";
    /// <summary>Lesson template chosen when the recording was made. Defaults to "blank".</summary>
    public string Template { get; set; } = "blank";
    /// <summary>Milliseconds of the last recorded event, i.e. how long the lesson takes to play.</summary>
    public int DurationMs => Events.Count > 0 ? Events[^1].T : 0;
    public bool Active { get; private set; }

    public void Start(double aspect, bool dual, BackgroundKind bg, string pure)
    {
        // A new list is made rather than the old one cleared, so a list already handed out
        // elsewhere is left unchanged.
        Events = new List<JEvent>();
        Aspect = aspect; Dual = dual; Background = bg.ToString(); PureColor = pure;
        _t0 = DateTime.UtcNow; Active = true;
    }
    public void Stop() => Active = false;
    public int Elapsed => (int)(DateTime.UtcNow - _t0).TotalMilliseconds;

    public void Ink(InkEvent e, string? color, double width, ToolKind tool, string? shape = null)
    {
        // e.Pointer goes into A; playback sends it back as the pointer of the replayed ink event.
        if (Active) Events.Add(new JEvent(Elapsed, "i", e.Board, (int)e.Kind, e.X, e.Y, color, width, (int)tool, e.Pointer, shape, e.Contact));
    }
    public void Action(BoardAction a)
    {
        if (Active) Events.Add(new JEvent(Elapsed, "a", 0, 0, 0, 0, null, 0, 0, (int)a));
    }
    public void Page(int board, int index)
    {
        if (Active) Events.Add(new JEvent(Elapsed, "p", board, index, 0, 0, null, 0, 0, 0));
    }
}

/// <summary>
/// Replays a <see cref="Journal"/> on a <see cref="BoardController"/> at the recorded pace, scaled by
/// a speed factor, so the teacher can watch exactly what was drawn and when. Pauses are honoured by
/// checking the caller's paused flag between events.
/// </summary>
public sealed class JournalPlayer
{
    private readonly Journal _journal;
    public BoardController Ctl { get; }
    public int PositionMs { get; private set; }

    public JournalPlayer(Journal j)
    {
        _journal = j;
        var s = new AppSettings { DualMode = j.Dual, JoinedBoards = false, AlwaysRecord = true, AspectW = j.Aspect, AspectH = 1 };
        // A background name that does not parse falls back to Greenboard rather than failing the
        // replay.
        s.Background = Enum.TryParse<BackgroundKind>(j.Background, out var b) ? b : BackgroundKind.Greenboard;
        s.PureColor = j.PureColor;
        // Buttons aren't part of playback — pass an empty map; the slot colour/tool is already
        // carried on every pen event.
        Ctl = new BoardController(s, new ButtonMap()) { BoardAspect = j.Aspect };
    }

    /// <summary>Opens a new note and resets the current pages, ready to replay from the top.</summary>
    public void Reset()
    {
        PositionMs = 0;
        Ctl.NewNote();
        // Both boards' current pages return to 0, so replay does not start on whichever page was
        // picked last.
        Ctl.Cur[1] = Ctl.Cur[2] = 0;
    }

    /// <summary>
    /// Plays back, honouring <paramref name="paused"/> between events and scaling each inter-event
    /// gap by <paramref name="speed"/>. Cancellable via the CancellationToken.
    /// </summary>
    public async Task PlayAsync(Func<double> speed, Action tick, CancellationToken ct, Func<bool>? paused = null)
    {
        Reset();
        int prev = 0;
        foreach (var e in _journal.Events)
        {
            ct.ThrowIfCancellationRequested();
            while (paused?.Invoke() == true) await Task.Delay(80, ct);
            // Gaps are capped at 1200 ms, so long idle stretches in the recording play as at most
            // 1.2 s, before speed scaling.
            int gap = Math.Min(e.T - prev, 1200);
            prev = e.T;
            // Speed is read again for every event so it can change during playback; below 0.25 it
            // is treated as 0.25, so one gap lasts at most 4.8 s.
            if (gap > 0) await Task.Delay((int)(gap / Math.Max(0.25, speed())), ct);
            Apply(e);
            // PositionMs follows recorded time, not wall time, so it matches DurationMs whatever
            // the speed or pauses.
            PositionMs = e.T;
            tick();
        }
    }

    // A recorded ink event: on pen-down the recorded colour, width, tool and gallery shape are put
    // on the slot (a recorded highlight replays as a highlight), and a hand replays with its contact.
    private void Apply(JEvent e)
    {
        if (e.K == "a") { Ctl.Execute((BoardAction)e.A); return; }
        if (e.K == "p") { Ctl.GoTo(e.B, e.I); return; }
        var kind = (InkKind)e.I;
        if (kind == InkKind.Down)
        {
            // A recorded eraser or laser stroke must replay as that tool, else it would paint in
            // whatever colour/tool was active when drawn.
            var tk = (ToolKind)e.Tool;
            if (tk == ToolKind.Eraser) Ctl.Execute(BoardAction.Eraser);
            else if (tk == ToolKind.Laser) Ctl.Execute(BoardAction.Laser);
            else { Ctl.SelectSlot(0); Ctl.Slot.Color = e.C ?? "#FFFFFFFF"; Ctl.Slot.Width = tk == ToolKind.Highlighter ? Math.Max(1, e.W / 4) : e.W; Ctl.Slot.Tool = tk == ToolKind.Highlighter ? ToolKind.Highlighter : ToolKind.Pen; Ctl.ShapeTool = e.Shape; }
        }
        Ctl.Handle(new InkEvent(kind, e.B, e.X, e.Y, 0, e.A, e.Contact, 0, 0));
    }
}
