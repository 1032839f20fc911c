using DraroNor.Core.Model;
using DraroNor.Core.Input;

namespace DraroNor.Core;

/// <summary>
/// Turns pen, hand and button input into page edits for one or two boards, or one board joined into
/// two halves. Page indices in Cur are 0-based and indexed by board number 1 or 2; slot 0 is never
/// read.
/// </summary>
public sealed class BoardController
{
    public AppSettings Settings { get; }
    public ButtonMap Buttons { get; }

    public Note Note { get; private set; } = new();
    public int ActiveBoard { get; set; } = 1;
    public int ActiveSlot { get; private set; }
    public int[] Cur { get; } = new int[3];           // indexed by board 1 or 2
    public HashSet<Guid> Selection { get; } = new();
    public int SelBoard { get; private set; } = 1;
    public ToolKind? ToolOverride { get; private set; }
    private double _aspect = 1.0;                     // set by the surface each frame
    /// <summary>
    /// Setting the aspect also pushes it into PageMath, because object Bounds are computed against
    /// that shared value.
    /// </summary>
    public double BoardAspect { get => _aspect; set { _aspect = value; PageMath.Aspect = value; } }
    public double EraserRadius { get; set; } = 0.03;
    public bool Recording { get; set; }
    public string? PendingInsert { get; private set; }          // "text" / "sticky"
    public Journal Recorder { get; } = new();

    /// <summary>Maps pointer input onto the page geometry of a board (e.g. when zoomed).</summary>
    public Func<int, double, double, (double, double)>? ViewMap;

    private Page? _rightPage;
    /// <summary>
    /// Set when a stroke ends on the fold's edge heading towards it. It records the pen, the
    /// stroke, when it ended, its height and the page's undo depth, so the other pen can carry the
    /// stroke on across the fold.
    /// </summary>
    private (int device, Guid stroke, DateTime at, double y, int depth)? _edgeExit;
    /// <summary>
    /// Deleted pages wait here so Undo can put them back, newest first, before any stroke-level
    /// undo runs.
    /// </summary>
    private readonly Stack<(int board, int index, Page page)> _deleted = new();

    private const double HandleRadius = 0.035;

    /// <summary>
    /// With a single board joined into two logical halves, each pointer writes
    /// into the half it went down on. Where each pointer last wrote, so move,
    /// up and the eraser stay with their own half.
    /// </summary>
    private readonly Dictionary<int, int> _halfOf = new();

    public BoardController(AppSettings settings, ButtonMap buttons)
    {
        Settings = settings;
        Buttons = buttons;
        // AlwaysRecord makes ink act from the start; otherwise only buttons act until a pen or
        // tool is chosen.
        Recording = settings.AlwaysRecord;
        NewNote();
    }

    /// <summary>The page the active board shows.</summary>
    public Page ActivePage => CurrentPage(ActiveBoard);

    /// <summary>Joined boards count as one.</summary>
    public int BoardCount =>
        !Settings.DualMode || Settings.JoinedBoards ? 1 : 2;

    public ToolKind Tool => ToolOverride ?? Slot.Tool;
    public PenSlot Slot => Settings.Slots[ActiveSlot];

    // ---------- Joined spread ----------

    public int ActHalf { get; set; }

    public bool Joined => Settings.DualMode && Settings.JoinedBoards;

    /// <summary>
    /// The page index shown on the right half of a joined spread. It equals Cur[1] unless the right
    /// half was sent to a different page.
    /// </summary>
    public int RightIdx
    {
        get
        {
            // Outside a joined spread, or with no separate right page held, both halves show
            // Cur[1].
            if (_rightPage is null || !Joined) return Cur[1];
            int i = Note.PagesOf(1).IndexOf(_rightPage);
            // If the held page was deleted or now sits at the left index, the spread falls back to
            // showing one page.
            if (i < 0 || i == Cur[1]) { _rightPage = null; return Cur[1]; }
            return i;
        }
    }

    /// <summary>
    /// True only when the two halves of a joined board show different pages.
    /// </summary>
    public bool Split => Joined && RightIdx != Cur[1];

    public int HalfIdx(int half) => half != 0 ? RightIdx : Cur[1];

    public Page HalfPage(int half) => Note.PagesOf(1)[HalfIdx(half)];

    /// <summary>
    /// Only board 1 can be split; the right half is used only while it is the active half.
    /// </summary>
    public Page CurrentPage(int board) =>
        board == 1 && Split && ActHalf == 1 ? HalfPage(1) : Note.PagesOf(board)[Cur[board]];

    public void GoToHalf(int half, int index)
    {
        var list = Note.PagesOf(1);
        if (index < 0 || index >= list.Count) return;
        // The index is read before Cur[1] changes, so moving the left half does not drag the right
        // half with it.
        int other = HalfIdx(1 - half);               // the other half keeps its page
        if (half == 0) { Cur[1] = index; _rightPage = list[other]; }
        else _rightPage = list[index];
        ActHalf = half;
        ActiveBoard = 1;
        Selection.Clear();
        Changed?.Invoke();
    }

    public void GoToBoth(int index)
    {
        var list = Note.PagesOf(1);
        if (index < 0 || index >= list.Count) return;
        Cur[1] = index;
        _rightPage = null;
        Selection.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Drops every unfinished pointer, edge carry-over, drag, lasso and deleted page. A new or loaded
    /// note must not receive strokes begun on the old one, nor its pages.
    /// </summary>
    private void CancelGestures()
    {
        _lives.Clear();
        _edgeExit = null;
        _mode = DragMode.None;
        _lasso = null;
        Selection.Clear();
        _deleted.Clear();
    }

    public void NewNote()
    {
        CancelGestures();
        Note = new Note
        {
            Background = Settings.Background,
            PureColor = Settings.PureColor,
            Name = DateTime.Now.ToString("yyyy-MM-dd_HHmm")
        };
        Cur[1] = Cur[2] = 0;
        _rightPage = null;
        ActHalf = 0;
        Changed?.Invoke();
    }

    public void LoadNote(Note n)
    {
        CancelGestures();
        // A joined board carries one of every page.
        if (Settings.DualMode && Settings.JoinedBoards)
            Spreads.MergeSeparateBoards(n, Settings.BoardsSwapped);
        Note = n;
        Cur[1] = Cur[2] = 0;
        _rightPage = null;
        ActHalf = 0;
        Changed?.Invoke();
    }

    // ---------- Ink (real time + smart pen) ----------

    public event Action? Changed;
    public event Action<int, StrokeObj>? StrokeCommitted;
    public event Action? InkStarted;
    public event Action<int, BoardAction>? ButtonPressed;
    /// <summary>Ink started on the joined board; true for the left side.</summary>
    public event Action<bool>? SideInk;
    public event Action? LiveChanged;
    public event Action? ContentLive;      // a drag of the object(s) that will be saved once it ends
    public event Action<BoardAction>? UiAction;
    public event Action<int, InkEvent>? Laser;
    public event Action<int, double, double, double>? HandErasing;
    public event Action<int, double, double, double, double>? EraserFootprint;

    /// <summary>
    /// The state of one pointer from Down to Up: either ink being drawn, a snapped shape following
    /// the pen, or an eraser.
    /// </summary>
    private sealed class Live
    {
        /// <summary>
        /// Erasing reach in unit-square units; 0 means the eraser uses the footprint or the
        /// EraserRadius setting.
        /// </summary>
        public double Radius;
        public long Born = Environment.TickCount64;
        public int Board;
        public bool Erasing;
        public double LastX, LastY;
        public Stroke Stroke = new();
        public string Kind = "";
        /// <summary>The hand's half-width and half-height while it is erasing (0 = circle).</summary>
        public double Hx, Hy;
        public bool Snapped;
        public Pt Start;                 // drawing-order start of the snapped outline
        public Pt[] Outline = Array.Empty<Pt>();
        public Pt Origin;                // recognised shape's centre
        public Pt AtSnap;
        public Pt AtSnapPointer;
        public Pt[] Original = Array.Empty<Pt>();
    }

    private readonly Dictionary<int, Live> _lives = new();
    /// <summary>
    /// The last contact sizes for each pointer key, used to smooth a hand's footprint.
    /// </summary>
    private readonly Dictionary<int, Queue<(double W, double H)>> _sizes = new();

    public bool HasLiveInk => _lives.Count > 0;

    public void CancelPointer(int pointer)
    {
        if (_lives.Remove(pointer)) LiveChanged?.Invoke();
    }

    public void CancelAllLive()
    {
        if (_lives.Count == 0 && _edgeExit is null) return;
        _lives.Clear();
        _edgeExit = null;
        LiveChanged?.Invoke();
    }

    /// <summary>
    /// The hand's half-extents, from the median of its last three contact
    /// sizes, or <c>null</c> when the device reported none.
    /// </summary>
    private (double w, double h)? Footprint(InkEvent e, int key, bool joinedHalf)
    {
        // Picks the middle element after sorting: with sizes 0.04, 0.10, 0.06 it returns 0.06, so
        // one bad sample cannot swing the footprint.
        static double Med(IEnumerable<double> v)
        {
            var sorted = v.OrderBy(g => g).ToArray();
            return sorted[sorted.Length / 2];
        }
        if (!_sizes.TryGetValue(key, out var q)) _sizes[key] = q = new Queue<(double W, double H)>();
        // Samples with no size are ignored, so a pointer keeps its last known footprint. A joined
        // half is half as wide on the page, hence the width is halved.
        if (e.Cw > 0 && e.Ch > 0)
        {
            q.Enqueue((e.Cw * (joinedHalf ? 0.5 : 1.0), e.Ch));
            while (q.Count > 3) q.Dequeue();
        }
        // Returns null only when this pointer never reported a size.
        if (q.Count == 0) return null;
        // The aspect is floored at 0.2 so the width floor cannot grow without bound on a very
        // narrow page.
        double asp = Math.Max(0.2, BoardAspect);
        double floor = EraserRadius * 0.5;
        // The half-width has a floor of half the eraser radius, converted to page x units, and is
        // clamped to 0.004–0.25. For example, a 0.03 radius at aspect 1.6 gives a width floor of
        // 0.015 / 1.6 ≈ 0.0094.
        double w = Math.Clamp(Math.Max(Med(q.Select(s => s.W)) / 2, floor / asp), 0.004, 0.25);
        double h = Math.Clamp(Math.Max(Med(q.Select(s => s.H)) / 2, floor), 0.004, 0.35);
        return (w, h);
    }

    /// <summary>
    /// Only pointers 11 and 12 on a joined single board write into one half.
    /// </summary>
    private bool JoinedHalf(InkEvent e) =>
        BoardCount == 1 && Settings.DualMode && Settings.JoinedBoards && e.Pointer is 11 or 12;

    private void ShowFootprint(int board, double x, double y, double hx, double hy) =>
        EraserFootprint?.Invoke(board, x, y, hx, hy);

    /// <summary>In-progress strokes on a board.</summary>
    public IEnumerable<Stroke> LiveStrokes(int board) =>
        _lives.Values.Where(l => l.Board == board && !l.Erasing).Select(l => l.Stroke).ToList();

    public Stroke? LiveStroke(int board) => LiveStrokes(board).FirstOrDefault();

    /// <summary>
    /// Pointer 0 is keyed by board as 51 or 52, so two boards with unnamed pointers keep separate
    /// live strokes.
    /// </summary>
    private static int Key(InkEvent e) => e.Pointer == 0 ? 50 + e.Board : e.Pointer;

    /// <summary>
    /// Pointer 11 is the left one unless the boards are swapped.
    /// </summary>
    private bool OnLeft(int pointer) => (pointer == 11) != Settings.BoardsSwapped;

    /// <summary>
    /// <c>null</c> = pen input draws freehand ink; a <see cref="ShapeGallery"/>
    /// kind draws that figure from a drag instead.
    /// </summary>
    public string? ShapeTool { get; set; }

    /// <summary>A drag used as a guide, not ink: Down anchors, Move previews
    /// the outline, Up puts it onto the page.</summary>
    private void HandleShapeTool(int board, InkEvent e, int key)
    {
        var p = new Pt(e.X, e.Y);
        switch (e.Kind)
        {
            case InkKind.Down:
                if (Selection.Count > 0) Selection.Clear();
                var s = new Stroke { Color = Slot.Color,
                    Width = Tool == ToolKind.Highlighter ? Math.Max(Slot.Width * 4, 18) : Slot.Width,
                    Tool = Tool, Shape = ShapeTool };
                // Two points are added so the live preview has a segment before the first Move.
                s.Points.Add(p); s.Points.Add(p);            // start, end
                _lives[key] = new Live { Board = board, Stroke = s, Start = p, Kind = ShapeTool! };
                InkStarted?.Invoke();
                LiveChanged?.Invoke();
                break;
            case InkKind.Move:
                // The Kind check skips a live entry that was not made by this tool.
                if (_lives.TryGetValue(key, out var lv) && lv.Kind.Length > 0)
                {
                    lv.Stroke.Points = ShapeGallery.Outline(lv.Kind, lv.Start, p, BoardAspect).ToList();
                    LiveChanged?.Invoke();
                }
                break;
            case InkKind.Up:
                if (_lives.Remove(key, out var fin) && fin.Kind.Length > 0)
                {
                    var outline = ShapeGallery.Outline(fin.Kind, fin.Start, p, BoardAspect);
                    // The drag length is measured in aspect-corrected units so a tap of the same
                    // size counts the same in x and y.
                    double dx = (p.X - fin.Start.X) * BoardAspect, dy = p.Y - fin.Start.Y;
                    // A drag shorter than 0.012 is treated as a tap: nothing is added, and only
                    // the preview is cleared.
                    if (Math.Sqrt(dx * dx + dy * dy) < 0.012) { LiveChanged?.Invoke(); break; }
                    CurrentPage(board).Add(new StrokeObj
                    {
                        Color = fin.Stroke.Color, Width = fin.Stroke.Width, Tool = fin.Stroke.Tool,
                        Points = outline, Shape = fin.Kind,
                    });
                    Note.Dirty = true;
                    Changed?.Invoke();
                }
                break;
        }
    }

    public void Handle(InkEvent e)
    {
        // Bounds used by erasing and measuring below depend on PageMath.Aspect, so it is refreshed
        // before any of them run.
        PageMath.Aspect = _aspect;                    // every Bounds call below is page-shaped
        if (e.Kind == InkKind.Button)
        {
            // The pressed pen is the active one — even before it has written.
            int bi = BoardCount == 2 ? Math.Clamp(e.Board, 1, 2) : 1;
            if (BoardCount == 2 && e.Board is 1 or 2) ActiveBoard = bi;
            if (Joined && e.Board is 1 or 2) ActHalf = OnLeft(10 + e.Board) ? 0 : 1;
            var action = Buttons.Resolve(e.ButtonCode);
            Execute(action);
            if (action != BoardAction.None) ButtonPressed?.Invoke(bi, action);
            return;
        }
        // Beyond this point, ink is ignored until recording is on.
        if (!Recording && !Settings.AlwaysRecord) return;   // idle: only buttons act

        int b = BoardCount == 2 ? Math.Clamp(e.Board, 1, 2) : 1;
        double lx = e.X, ly = e.Y;
        // On a joined board each device reports 0..1 across its own panel. This maps pointer 11 or
        // 12 into its half of the page: for example, x 0.5 on the right panel becomes 0.75.
        if (BoardCount == 1 && Settings.DualMode && Settings.JoinedBoards && e.Pointer is 11 or 12)
        {
            // This one virtual board is really two: each pointer writes one
            // half, at full width, instead of poking the other from the middle.
            lx = (OnLeft(e.Pointer) ? 0.0 : 0.5) + e.X / 2;
        }
        if (e.Kind == InkKind.Down && Settings.DualMode && Settings.JoinedBoards && e.Pointer is 11 or 12)
            SideInk?.Invoke(OnLeft(e.Pointer));
        if (e.Pointer is 11 or 12 && e.Kind != InkKind.Button && ViewMap is not null)
        {
            // On a zoomed page the same hand lands somewhere else — this is the
            // geometry that goes into the file, not the picture shown.
            (lx, ly) = ViewMap(b, lx, ly);
        }
        // The clamp above already makes b 1 or 2; this check guards the paths that follow.
        if (b < 1 || b > 2) return;

        // With the boards joined each pointer keeps to the half it went down
        // on for as long as it draws.
        if (Joined && BoardCount == 1 && e.Kind != InkKind.Button)
        {
            // The half is fixed on Down from where the pointer landed, and it also becomes the
            // active half.
            if (e.Kind == InkKind.Down) { _halfOf[e.Pointer] = lx < 0.5 ? 0 : 1; ActHalf = _halfOf[e.Pointer]; }
            if (Split && _halfOf.TryGetValue(e.Pointer, out int h))
            {
                // While the spread is split, a stroke cannot cross into the other half's page. The
                // 0.4999 keeps it strictly inside its own half.
                lx = Math.Clamp(lx, h * 0.5, h * 0.5 + 0.4999);
            }
            if (e.Kind == InkKind.Up) _halfOf.Remove(e.Pointer);
        }

        ActiveBoard = b;   // the pen that is writing is the active board — colours follow it
        // The event is rebuilt with the mapped coordinates; later code reads lx and ly through ne.
        var ne = new InkEvent(e.Kind, b, lx, ly, 0, e.Pointer, e.Contact, 0, 0);
        int key = Key(ne);

        // A Down with a contact size is a hand, and a hand erases with its own
        // footprint rather than a dot at the nib.
        if (e.Kind == InkKind.Down && e.Contact > 0 && PendingInsert is null)
        {
            if (Recorder.Active)
                Recorder.Ink(ne, Slot.Color, Slot.Width, ToolKind.Eraser);
            // A checkpoint is taken before the first erase, so one Undo restores the whole wipe.
            CurrentPage(b).Checkpoint();
            var fp = Footprint(e, key, JoinedHalf(e));
            _lives[key] = new Live { Board = b, Erasing = true,
                LastX = lx, LastY = ly, Radius = fp is { } r0 ? Math.Max(r0.w * BoardAspect, r0.h) : e.Contact,
                Hx = fp?.w ?? 0, Hy = fp?.h ?? 0 };
            if (fp is { } f)
            {
                Erase(b, lx, ly, 0, hx: f.w, hy: f.h);
                ShowFootprint(b, lx, ly, f.w, f.h);
            }
            else
            {
                Erase(b, lx, ly, e.Contact);
                HandErasing?.Invoke(b, lx, ly, e.Contact);
            }
            Changed?.Invoke();
            return;
        }

        // A Move with a contact size shortly after a Down that started ink:
        // the hand was reported late, so this pointer switches to erasing.
        if (e.Kind == InkKind.Move && e.Contact > 0 && PendingInsert is null
            && _lives.TryGetValue(key, out var pend) && !pend.Erasing
            && pend.Kind.Length == 0 && Environment.TickCount64 - pend.Born < 600)
        {
            // The half-drawn ink in the replaced Live entry is discarded, never committed.
            CurrentPage(b).Checkpoint();
            var fp = Footprint(e, key, JoinedHalf(e));
            _lives[key] = new Live { Board = b, Erasing = true,
                LastX = lx, LastY = ly, Radius = fp is { } r0 ? Math.Max(r0.w * BoardAspect, r0.h) : e.Contact,
                Hx = fp?.w ?? 0, Hy = fp?.h ?? 0 };
            if (fp is { } f)
            {
                Erase(b, lx, ly, 0, hx: f.w, hy: f.h);
                ShowFootprint(b, lx, ly, f.w, f.h);
            }
            else
            {
                Erase(b, lx, ly, e.Contact);
                HandErasing?.Invoke(b, lx, ly, e.Contact);
            }
            Changed?.Invoke();
            return;
        }

        // Only hand erasers have a Radius above 0; the eraser tool with no footprint starts at 0
        // and is handled in the switch below.
        if (_lives.TryGetValue(key, out var hand) && hand.Erasing && hand.Radius > 0)
        {
            if (Recorder.Active) Recorder.Ink(ne, Slot.Color, Slot.Width, ToolKind.Eraser);
            if (e.Kind == InkKind.Move)
            {
                // The footprint follows the hand as it moves.
                if (hand.Hx > 0)
                {
                    var fp = Footprint(e, key, JoinedHalf(e));
                    if (fp is { } f2) { hand.Hx = f2.w; hand.Hy = f2.h;
                        hand.Radius = Math.Max(f2.w * BoardAspect, f2.h); }
                }
                // Erasing sweeps from the previous sample to this one, so a fast hand leaves no
                // gaps.
                Erase(hand.Board, lx, ly, hand.Radius, hand.LastX, hand.LastY, hand.Hx, hand.Hy);
                hand.LastX = lx; hand.LastY = ly;
                if (hand.Hx > 0) ShowFootprint(hand.Board, lx, ly, hand.Hx, hand.Hy);
                else HandErasing?.Invoke(hand.Board, lx, ly, hand.Radius);
            }
            else if (e.Kind == InkKind.Up)
            {
                _lives.Remove(key);
                // Clearing the size history keeps the next touch on this key from inheriting an
                // old footprint.
                _sizes.Remove(key);
                // A radius or size of 0 tells listeners to hide the indicator.
                HandErasing?.Invoke(hand.Board, lx, ly, 0);
                ShowFootprint(hand.Board, lx, ly, 0, 0);
            }
            Changed?.Invoke();
            return;
        }

        // Pen ink, eraser and laser moves go into the lesson journal, with their tool and gallery
        // shape, while a lesson is recorded.
        if (Recorder.Active && PendingInsert is null && Tool != ToolKind.Select)
            Recorder.Ink(ne, Slot.Color, Tool == ToolKind.Highlighter ? Math.Max(Slot.Width * 4, 18) : Slot.Width, Tool, ShapeTool);

        // Inserting something: the next touch anywhere places it.
        if (PendingInsert is not null)
        {
            // Only the Down places the text; the Move and Up events of that touch are dropped.
            if (e.Kind == InkKind.Down) PlaceText(b, ne);
            return;
        }

        if (Tool == ToolKind.Laser) { Laser?.Invoke(b, ne); return; }

        if (Tool == ToolKind.Select) { HandleSelect(b, ne); return; }

        // A chosen figure is drawn from the drag while the pen or highlighter is active.
        if (ShapeTool != null && Tool is ToolKind.Pen or ToolKind.Highlighter)
        {
            HandleShapeTool(b, ne, key);
            return;
        }

        bool pageChanged = true;

        switch (e.Kind)
        {
            case InkKind.Down:
                if (Selection.Count > 0) Selection.Clear();
                if (Tool == ToolKind.Eraser)
                {
                    CurrentPage(b).Checkpoint();
                    // Only joined-board pointers are asked for a footprint; any other eraser uses
                    // the setting's radius.
                    var fp = e.Pointer is 11 or 12 ? Footprint(e, key, JoinedHalf(e)) : null;
                    _lives[key] = new Live { Board = b, Erasing = true, LastX = lx, LastY = ly, Radius = 0,
                        Hx = fp?.w ?? 0, Hy = fp?.h ?? 0 };
                    if (fp is { } f)
                    {
                        Erase(b, lx, ly, hx: f.w, hy: f.h);
                        ShowFootprint(b, lx, ly, f.w, f.h);
                    }
                    else
                    {
                        Erase(b, lx, ly, 0);
                        HandErasing?.Invoke(b, lx, ly, EraserRadius);
                    }
                }
                else
                {
                    InkStarted?.Invoke();
                    var s = new Stroke { Color = Slot.Color, Width = Tool == ToolKind.Highlighter ? Math.Max(Slot.Width * 4, 18) : Slot.Width, Tool = Tool };
                    // If the other pen takes over a line across the fold, its points are added to
                    // the reopened stroke.
                    if (TryContinueAcrossMiddle(e, b, ly, out var carried)) s = carried;
                    s.Points.Add(new Pt(lx, ly));
                    _lives[key] = new Live { Board = b, Stroke = s };
                    // Live ink does not change the page, so only LiveChanged fires until Up.
                    pageChanged = false;
                }
                break;

            case InkKind.Move:
                if (_lives.TryGetValue(key, out var lv))
                {
                    if (lv.Erasing)
                    {
                        if (lv.Hx > 0)
                        {
                            var fp = Footprint(e, key, JoinedHalf(e));
                            if (fp is { } f) { lv.Hx = f.w; lv.Hy = f.h; }
                        }
                        Erase(lv.Board, lx, ly, lv.Radius, lv.LastX, lv.LastY, lv.Hx, lv.Hy);
                        lv.LastX = lx; lv.LastY = ly;
                        if (lv.Hx > 0) ShowFootprint(lv.Board, lx, ly, lv.Hx, lv.Hy);
                        else HandErasing?.Invoke(lv.Board, lx, ly, lv.Radius > 0 ? lv.Radius : EraserRadius);
                    }
                    else
                    {
                        if (lv.Snapped) Follow(lv, new Pt(lx, ly));
                        else
                        {
                            // Keep a point whenever the pen has moved a little.
                            var pts = lv.Stroke.Points;
                            var last = pts[^1];
                            // Points closer than 0.0004 (summed |dx|+|dy|) are skipped to keep
                            // strokes small.
                            if (Math.Abs(last.X - lx) + Math.Abs(last.Y - ly) >= 0.0004)
                                lv.Stroke.Points.Add(new Pt(lx, ly));
                        }
                        pageChanged = false;
                    }
                }
                break;

            case InkKind.Up:
                if (_lives.Remove(key, out var fin))
                {
                    if (fin.Erasing)
                    {
                        _sizes.Remove(key);
                        HandErasing?.Invoke(fin.Board, lx, ly, 0);
                        ShowFootprint(fin.Board, lx, ly, 0, 0);
                    }
                    else
                    {
                        var s = fin.Stroke;
                        // A snapped shape keeps its outline. The lift point is also dropped when
                        // it is a jump rather than ink.
                        if (!fin.Snapped && !JumpsAway(s.Points, lx, ly)) s.Points.Add(new Pt(lx, ly));
                        // A tap leaves two equal points; a third point 0.0005 to the right gives
                        // the dot a length so it can be drawn.
                        if (s.Points.Count == 2 && s.Points[0] == s.Points[1])
                            s.Points.Add(new Pt(lx + 0.0005, ly));
                        var obj = new StrokeObj { Color = s.Color, Width = s.Width, Tool = s.Tool, Points = s.Points.ToArray(), Shape = s.Shape };
                        // Auto-shapes only apply to the pen, and never to strokes that look like
                        // handwriting.
                        if (Settings.AutoShapes && !fin.Snapped && s.Tool == ToolKind.Pen
                                                 && !LooksLikeHandwriting(obj.Points)
                            && ShapeRecognizer.Recognize(obj.Points, BoardAspect) is { } rec)
                        {
                            // The hand-drawn points are kept so ShapeSnapped listeners can revert
                            // the snap.
                            fin.Original = obj.Points; fin.Snapped = true;
                            obj = obj with { Points = rec.Outline, Shape = rec.Kind };
                        }
                        // A StrokeFinished handler may replace the object; whatever it returns is
                        // what goes on the page.
                        var shaped = StrokeFinished?.Invoke(obj) ?? obj;
                        var page = CurrentPage(b);
                        page.Add(shaped);
                        if (Settings.ShowMeasure) TryMeasureSplit(b, page, shaped);
                        if (fin.Snapped) ShapeSnapped?.Invoke(shaped.Id, fin.Original);
                        StrokeCommitted?.Invoke(b, shaped);
                        Note.Dirty = true;
                        // Stopping with the nib on a line heading into the fold's edge means
                        // "keep writing over there"; any other lift disarms it.
                        _edgeExit = BoardCount == 1 && Settings.DualMode && Settings.JoinedBoards && e.Pointer is 11 or 12
                            && (OnLeft(e.Pointer) ? e.X > 0.96 : e.X < 0.04)
                            && HeadingToSeam(shaped, OnLeft(e.Pointer))
                            ? (e.Pointer, shaped.Id, DateTime.UtcNow, ly, CurrentPage(b).UndoDepth)
                            : null;
                    }
                }
                break;
        }
        if (pageChanged) Changed?.Invoke();
        else LiveChanged?.Invoke();
    }

    /// <summary>Where a stroke's last point is moving towards — lets a headed-off line survive the fold.</summary>
    private static bool HeadingToSeam(StrokeObj s, bool leftBoard)
    {
        if (s.Points.Length < 4) return false;
        // Comparing the last point with the fourth-from-last sample gives a direction that one
        // jittery sample cannot flip.
        double dx = s.Points[^1].X - s.Points[^4].X;           // samples far enough apart to have a direction
        return leftBoard ? dx > 0 : dx < 0;
    }

    /// <summary>
    /// A line being drawn through a joined board's fold: when the other pen
    /// lands on the far edge shortly after, the stroke is carried over instead
    /// of starting a short one there.
    /// </summary>
    private bool TryContinueAcrossMiddle(InkEvent e, int board, double y, out Stroke reopened)
    {
        reopened = null!;
        if (_edgeExit is null || BoardCount != 1 || !Settings.JoinedBoards || e.Pointer is not (11 or 12)) return false;
        var exit = _edgeExit.Value;
        // A Down from the pen that just lifted starts fresh ink and does not carry the stroke
        // over.
        if (e.Pointer == exit.device) return false;                          // the same pen must lift first
        if (!(OnLeft(e.Pointer) ? e.X > 0.96 : e.X < 0.04)) return false; // must land on the far edge
        // Carry-over requires a Down within 250 ms, within 0.07 in height, and no other pointer
        // drawing.
        if ((DateTime.UtcNow - exit.at).TotalMilliseconds > 250 || Math.Abs(y - exit.y) > 0.07 || _lives.Count > 0) return false;
        var page = CurrentPage(board);
        // The carried stroke must still be the page's top object at the same undo depth, otherwise
        // some other edit came in between.
        if (page.Objects.Count == 0 || page.Objects[^1] is not StrokeObj cur || cur.Id != exit.stroke
            || page.UndoDepth != exit.depth) return false;                    // something else changed the page since
        // The stroke is taken back off the page by dropping its checkpoint, so the joined line is
        // one undo step.
        if (!page.DropLastCheckpoint()) return false;
        reopened = new Stroke { Color = cur.Color, Width = cur.Width, Tool = cur.Tool, Points = cur.Points.ToList() };
        _edgeExit = null;
        return true;
    }

    /// <summary>
    /// A final point far away compared with the stroke's recent pace is a
    /// jump, not ink.
    /// </summary>
    private bool JumpsAway(List<Pt> pts, double x, double y)
    {
        double D(Pt a, Pt b) { var dx=(a.X-b.X)*BoardAspect; var dy=a.Y-b.Y; return Math.Sqrt(dx*dx+dy*dy); }
        // Fewer than six points give no reliable pace.
        if (pts.Count < 6) return false;
        // Length of the last five segments.
        double recent = 0;
        for (int i = pts.Count - 1; i >= pts.Count - 5; i--) recent += D(pts[i - 1], pts[i]);
        double gap = D(pts[^1], new Pt(x, y));
        // The final point is dropped only if it is more than 0.05 away and more than eight times
        // the average of the last five segments. For example, segments of 0.004 give a threshold
        // of 0.05, since 8 × 0.004 = 0.032 is lower.
        return gap > 0.05 && gap > 8 * (recent / 5);
    }

    public event Func<StrokeObj, StrokeObj>? StrokeFinished;

    /// <summary>Turns a text object into ink strokes, so it can be partly erased.</summary>
    public Func<TextObj, double, List<StrokeObj>?>? TextToInk { get; set; }

    /// <summary>
    /// Erases around (x, y) on the board's page. When px and py are given, it sweeps the segment
    /// from there to (x, y). With hx and hy it uses a rectangular footprint; otherwise a circle.
    /// </summary>
    private void Erase(int board, double x, double y, double radius = 0, double? px = null, double? py = null,
                       double hx = 0, double hy = 0)
    {
        var page = CurrentPage(board);
        // A hand erases with its footprint, never with the settings' radius.
        bool footprint = hx > 0 && hy > 0;
        // The circle's radius comes first from the footprint, then from the given radius, then
        // from EraserRadius.
        double r = footprint ? Math.Max(hx * BoardAspect, hy) : radius > 0 ? radius : EraserRadius;
        double asp = BoardAspect;
        // Segment test runs in unit-square coords: x must be scaled by the page aspect to be isotropic.
        double ax = (px ?? x) * asp, ay = py ?? y;               // start of swept segment
        double bx = x * asp, by = y;                             // end of swept segment
        double sx = bx - ax, sy = by - ay, sl2 = sx * sx + sy * sy;
        double Hxi = hx * asp, Hyi = hy;
        double SegmentDist(Pt p) // distance from p to segment ax–bx, in unit-square coords
        {
            double px = p.X * asp - ax, py = p.Y - ay;
            double t = sl2 < 1e-12 ? 0 : Math.Clamp((px * sx + py * sy) / sl2, 0, 1);
            double ex = px - t * sx, ey = py - t * sy;
            return Math.Sqrt(ex * ex + ey * ey);
        }
        // Returns a point's smallest scaled distance to the footprint as it slides along the
        // sweep. The metric is the larger of |dx|/ex and |dy|/ey, so a value under 1 means the
        // point is inside the box.
        Func<Pt, double> FootprintDistance(double grow)
        {
            double ex = Hxi + grow, ey = Hyi + grow;
            return q =>
            {
                var (qx, qy) = (q.X * asp - ax, q.Y - ay);
                if (sl2 < 1e-12) return F(0);
                double lo = 0, hi = 1;
                // Uses 24 ternary-search steps over the sweep parameter. This is enough because
                // the distance is convex along the segment.
                for (int i = 0; i < 24; i++)
                {
                    double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                    if (F(m1) < F(m2)) hi = m2; else lo = m1;
                }
                double F(double t) => Math.Max(Math.Abs(qx - t * sx) / ex, Math.Abs(qy - t * sy) / ey);
                return F((lo + hi) / 2);
            };
        }
        // The box swept by the eraser between the previous and this sample.
        var sweep = footprint
            ? new Box(Math.Min(px ?? x, x) - hx, Math.Min(py ?? y, y) - hy,
                Math.Abs((px ?? x) - x) + 2 * hx, Math.Abs((py ?? y) - y) + 2 * hy)
            : new Box(Math.Min(px ?? x, x) - r / asp, Math.Min(py ?? y, y) - r,
                Math.Abs((px ?? x) - x) + 2 * r / asp, Math.Abs((py ?? y) - y) + 2 * r);
        var next = new List<PageObject>(page.Objects.Count);
        bool changed = false;
        foreach (var o2 in page.Objects)
        {
            // Locked objects and background images are never erased.
            if (o2.Locked || (o2 is ImageObj im0 && im0.IsBackground) || !o2.Bounds.Intersects(sweep)) { next.Add(o2); continue; }
            if (o2 is StrokeObj s)
            {
                // Cut by distance to the swept segment, at the eraser's reach
                // plus half the stroke's width.
                double strokeW = Math.Max(0.0005, s.Width * 0.5 / 1080.0);
                var parts = footprint
                    ? CutStroke(s, FootprintDistance(strokeW), 1, Math.Min(Hxi, Hyi) * 0.5)
                    : CutStroke(s, SegmentDist, r + strokeW);
                if (parts is null) { next.Add(o2); }
                else { changed = true; next.AddRange(parts); }
            }
            else if (o2 is TextObj || o2 is ImageObj)
            {
                bool hit = false;
                // Probes along the sweep are spaced at half the radius, or at least 0.004, so
                // narrow text is not skipped.
                int steps = Math.Max(1, (int)(Math.Sqrt(sl2) / Math.Max(r * 0.5, 0.004)));
                for (int i = 0; i <= steps && !hit; i++)
                {
                    double frac = (double)i / steps;
                    var probe = new Pt((ax + sx * frac) / asp, ay + sy * frac);
                    if (footprint)
                    {
                        // Overlap, not containment: probe the footprint's centre, corners and edges.
                        var dir = new[]{(0.0,0.0),(-1.0,-1.0),(1.0,-1.0),(1.0,1.0),(-1.0,1.0),(0.0,-1.0),(1.0,0.0),(0.0,1.0),(-1.0,0.0)};
                        foreach (var (ox, oy) in dir)
                            if (o2.ContainsPoint(new Pt(probe.X + ox * hx * 0.9, probe.Y + oy * hy * 0.9))) { hit = true; break; }
                    }
                    else
                    {
                        for (int k = 0; k < 8 && !hit; k++)
                        {
                            double a = k * Math.PI / 4;
                            // The circle is probed at its centre and at seven points on a ring at
                            // 0.8 of the radius. Angle 0 is skipped because k 0 probes the centre.
                            hit = o2.ContainsPoint(k == 0 ? probe
                                : new Pt(probe.X + Math.Cos(a) * r * 0.8 / asp,
                                         probe.Y + Math.Sin(a) * r * 0.8));
                        }
                    }
                }
                if (!hit) { next.Add(o2); continue; }
                changed = true;
                // Images and sticky notes are wiped outright; plain text becomes
                // glyph ink that is cut like any other stroke.
                if (o2 is not TextObj t || t.Sticky) continue;
                var glyph = TextToInk?.Invoke(t, asp);
                // With no converter, or with empty glyph ink, hit text is deleted outright.
                if (glyph is null || glyph.Count == 0) continue;
                foreach (var g in glyph)
                {
                    var parts = footprint
                        ? CutStroke(g, FootprintDistance(Math.Max(0.0005, g.Width * 0.5 / 1080.0)), 1,
                            Math.Min(Hxi, Hyi) * 0.5)
                        : CutStroke(g, SegmentDist, r + Math.Max(0.0005, g.Width * 0.5 / 1080.0));
                    if (parts is null) next.Add(g); else next.AddRange(parts);
                }
            }
            else { next.Add(o2); }
        }
        if (!changed) return;
        // No checkpoint is taken here; the Down that started erasing took it, so a whole sweep
        // undoes as one step.
        page.SetNoCheckpoint(next);
        Note.Dirty = true;
    }

    /// <summary>
    /// Returns null when nothing on the stroke is within reach. Otherwise it returns the remaining
    /// pieces with at least two points each; an empty list means the stroke was wiped entirely.
    /// </summary>
    private static List<StrokeObj>? CutStroke(StrokeObj s, Func<Pt, double> dist, double reach, double? stepOverride = null)
    {
        var raw = s.Points;
        if (raw.Length == 0) return null;
        // Resample so that no gap between points is wider than the step.
        double step = Math.Max(stepOverride ?? reach * 0.5, 0.002);
        var pts = new List<Pt>(raw.Length * 2);
        for (int i = 0; i < raw.Length; i++)
        {
            if (i > 0)
            {
                double ex = raw[i].X - raw[i - 1].X, ey = raw[i].Y - raw[i - 1].Y;
                int extra = (int)(Math.Sqrt(ex * ex + ey * ey) / step);
                // At most 400 points are inserted per segment, so a long jump cannot cause a huge
                // allocation.
                for (int k = 1; k <= Math.Min(extra, 400); k++) // cap long jumps
                    pts.Add(new Pt(raw[i - 1].X + ex * k / (extra + 1), raw[i - 1].Y + ey * k / (extra + 1)));
            }
            pts.Add(raw[i]);
        }
        bool changed = false;
        var keep = new bool[pts.Count];
        for (int i = 0; i < pts.Count; i++) { keep[i] = dist(pts[i]) >= reach; if (!keep[i]) changed = true; }
        if (!changed) return null;
        var res = new List<StrokeObj>();
        var run = new List<Pt>();
        bool first = true;
        void Flush()
        {
            if (run.Count >= 2)
                res.Add(s with { Id = first ? s.Id : Guid.NewGuid(), Points = run.ToArray(), Shape = null });
            // first stays true only until a piece has actually been emitted.
            first = first && run.Count < 2;
            run = new List<Pt>();
        }
        for (int i = 0; i < pts.Count; i++)
        {
            if (keep[i]) run.Add(pts[i]); else Flush();
        }
        Flush();
        return res;
    }

    /// <summary>
    /// Snaps a pointer's live pen stroke to a recognised shape while it is still drawn; later moves
    /// then reshape it through Follow.
    /// </summary>
    public bool SnapLive(int pointerKey)
    {
        PageMath.Aspect = _aspect;
        // A shape-tool drag (Kind set) already is its figure; snapping would swap its kind.
        if (!_lives.TryGetValue(pointerKey, out var lv) || lv.Erasing || lv.Snapped || lv.Kind.Length > 0 || lv.Stroke.Tool != ToolKind.Pen) return false;
        var pts = lv.Stroke.Points;
        if (pts.Count < 2) return false;
        // Recognising handwriting as shapes would make the pen impossible to write with.
        if (LooksLikeHandwriting(pts)) return false;
        var at = pts[^1];
        lv.Original = pts.ToArray();
        var rec = ShapeRecognizer.Recognize(pts, BoardAspect);
        if (rec is null)
        {
            // Straight-stroke fallback: only ink that travels far and mostly
            // straight becomes a line.
            double ex = (pts[^1].X - pts[0].X) * BoardAspect, ey = pts[^1].Y - pts[0].Y;
            double chord = Math.Sqrt(ex * ex + ey * ey);
            double path = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                double dx = (pts[i].X - pts[i - 1].X) * BoardAspect, dy = pts[i].Y - pts[i - 1].Y;
                path += Math.Sqrt(dx * dx + dy * dy);
            }
            // A line fallback needs a chord of at least 0.10 that is also at least 55 % of the
            // path. For example, a 0.2 path must span 0.11.
            if (chord < 0.10 || chord < 0.55 * path) return false;
            rec = new RecognizedShape("line", new Pt[] { pts[0], pts[^1] });
        }
        lv.Stroke.Points = rec.Outline.ToList();
        lv.Stroke.Shape = rec.Kind;
        lv.Snapped = true;
        // AtSnapPointer is the pen position when snapped. Follow moves the shape by the pointer's
        // offset from it, so the shape does not jump to the pen.
        lv.Kind = rec.Kind; lv.Outline = rec.Outline; lv.AtSnapPointer = at;
        lv.Start = rec.Outline[0]; lv.Origin = Center(rec.Outline);
        LiveChanged?.Invoke();
        return true;
    }

    /// <summary>Page size in centimetres (width, height) for a board.</summary>
    public Func<int, (double w, double h)>? PageCm { get; set; }
    public event Action<int, IReadOnlyList<MeasureLabel>>? Measured;

    /// <summary>
    /// A straight line drawn across a closed figure splits it, and both sides
    /// are measured. <paramref name="line"/> is the object actually on the page.
    /// </summary>
    private void TryMeasureSplit(int board, Page page, StrokeObj line)
    {
        // Open figures have no area to split.
        static bool IsOpenFigure(string k) => ShapeGallery.IsLinear(k) || k is "arc" or "check" or "cross" or "axes" or "brace";
        // Only a snapped line, or a freehand stroke straight enough, is measured; measuring needs
        // the page's size in cm and a listener.
        if (PageCm is null || Measured is null
            || !(line.Shape == "line" || (line.Shape is null && line.Points.Length >= 2
                 && ShapeMeasure.IsStraight(line.Points, BoardAspect)))) return;
        var (wCm, hCm) = PageCm(board);
        // A page with no size in cm cannot be converted, so nothing is measured.
        if (wCm <= 0 || hCm <= 0) return;
        var a = line.Points[0]; var b = line.Points[^1];
        // Latest closed figure the line actually passes through.
        foreach (var f in Enumerable.Reverse(page.Strokes))
        {
            if (f.Id == line.Id || f.Shape is null
                || IsOpenFigure(f.Shape)
                || !ShapeMeasure.IsClosed(f.Points)) continue;
            // Extended ±15 % so the count lands on a crossing, never a touch.
            var ea = new Pt(a.X - (b.X - a.X) * 0.15, a.Y - (b.Y - a.Y) * 0.15);
            var eb = new Pt(b.X + (b.X - a.X) * 0.15, b.Y + (b.Y - a.Y) * 0.15);
            // Fewer than two crossings means the line only touches the figure, or ends inside it.
            if (ShapeMeasure.CrossCount(f.Points, ea, eb) < 2) continue;
            if (ShapeMeasure.Split(f.Points, a, b, wCm, hCm) is not { } s) continue;
            Measured(board, new MeasureLabel[] {
                new(ShapeMeasure.Share(s.p, s.pa), s.pc),
                new(ShapeMeasure.Share(s.q, s.qa), s.qc) });
            return;
        }
    }

    /// <summary>
    /// True for something that looks like writing: it is small, or it sits
    /// among several other small strokes.
    /// </summary>
    private bool LooksLikeHandwriting(IReadOnlyList<Pt> pts)
    {
        double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
        double minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
        double w = maxX - minX, h = maxY - minY;
        // A stroke whose box diagonal, corrected for aspect, is under 0.07 always counts as
        // writing.
        if (Math.Sqrt(w * BoardAspect * (w * BoardAspect) + h * h) < 0.07)
            return true;
        var page = ActivePage;
        // Only the ten newest strokes are checked, so the test stays cheap on full pages.
        int near = Enumerable.Reverse(page.Strokes).Take(10).Count(s =>
        {
            var b = s.Bounds;
            return Math.Sqrt(b.W * BoardAspect * b.W * BoardAspect + b.H * b.H) < 0.10
                   && b.Intersects(new Box(minX, minY, w, h).Inflate(0.06, 0.06));
        });
        // Two or more small strokes within 0.06 of this one make it count as writing.
        return near >= 2;
    }

    public event Action<Guid, Pt[]>? ShapeSnapped;

    public void RevertSnap(Guid id, Pt[] original)
    {
        var page = ActivePage;
        page.Set(page.Objects.Select(o => o.Id == id && o is StrokeObj s ? s with { Points = original, Shape = null } : o).ToList());
        Note.Dirty = true;
        Changed?.Invoke();
    }

    private static Pt Center(Pt[] p) => new((p.Min(q => q.X) + p.Max(q => q.X)) / 2, (p.Min(q => q.Y) + p.Max(q => q.Y)) / 2);

    private void Follow(Live lv, Pt p)
    {
        double a = BoardAspect;
        // Only the x difference is scaled to unit-square; y terms are written out where Dx is used.
        double Dx(Pt u, Pt v) => (u.X - v.X) * a;
        switch (lv.Kind)
        {
            case "line":
            {
                // Horizontal / vertical / 45° pull the end when close to them.
                var end0 = lv.Outline[^1];
                // The end point moves with the pointer's offset since the snap, not to the pointer
                // itself.
                var end = new Pt(end0.X + (p.X - lv.AtSnapPointer.X), end0.Y + (p.Y - lv.AtSnapPointer.Y));
                double dx = Dx(end, lv.Start), dy = end.Y - lv.Start.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                double ang = Math.Atan2(dy, dx) * 180 / Math.PI;
                // An angle within 4° of a multiple of 45° is snapped onto it, keeping the length.
                foreach (double snap in new[] { -180, -135, -90, -45, 0, 45, 90, 135, 180 })
                    if (Math.Abs(ang - snap) < 4) { double r = snap * Math.PI / 180; dx = len * Math.Cos(r); dy = len * Math.Sin(r); }
                lv.Stroke.Points = new List<Pt> { lv.Start, new Pt(lv.Start.X + dx / a, lv.Start.Y + dy) };
                break;
            }
            case "circle":
            {
                // Radius from the drift at the point where it was locked:
                //   r_old + d(p, centre) − d(pointer_snap, centre)
                double rOld = Math.Sqrt(Math.Pow(Dx(lv.Outline[0], lv.Origin), 2) + Math.Pow(lv.Outline[0].Y - lv.Origin.Y, 2));
                double rSnap = Math.Sqrt(Math.Pow(Dx(lv.AtSnapPointer, lv.Origin), 2) + Math.Pow(lv.AtSnapPointer.Y - lv.Origin.Y, 2));
                double r = Math.Sqrt(Math.Pow(Dx(p, lv.Origin), 2) + Math.Pow(p.Y - lv.Origin.Y, 2));
                // The radius follows the pointer's change in distance from the centre since the
                // snap, and never drops below 0.01. For example, an original radius of 0.20,
                // snapped at 0.22 and now at 0.30, gives 0.28.
                r = Math.Max(0.01, rOld + r - rSnap);
                // 73 points with the last equal to the first close the circle.
                lv.Stroke.Points = Enumerable.Range(0, 73).Select(i =>
                {   // Unit-space radii, drawn isotropically:
                    double t = 2 * Math.PI * i / 72;
                    return new Pt(lv.Origin.X + r * Math.Cos(t) / a, lv.Origin.Y + r * Math.Sin(t));
                }).ToList();
                break;
            }
            case "rectangle":
            case "ellipse":
            {
                // The far corner follows the drag; the near corner stays put.
                double minX = lv.Outline.Min(q => q.X), minY = lv.Outline.Min(q => q.Y);
                double maxX = lv.Outline.Max(q => q.X), maxY = lv.Outline.Max(q => q.Y);
                double nx = maxX + (p.X - lv.AtSnapPointer.X), ny = maxY + (p.Y - lv.AtSnapPointer.Y);
                // The shape keeps at least 0.01 in each direction, so it cannot flip past its
                // fixed corner.
                nx = Math.Max(nx, minX + 0.01); ny = Math.Max(ny, minY + 0.01);
                if (lv.Kind == "rectangle")
                    lv.Stroke.Points = new List<Pt> {
                        new(minX, minY), new(nx, minY), new(nx, ny), new(minX, ny), new(minX, minY) };
                else
                {
                    double cx = (minX + nx) / 2, cy = (minY + ny) / 2, rx = (nx - minX) / 2, ry = (ny - minY) / 2;
                    lv.Stroke.Points = Enumerable.Range(0, 73).Select(i =>
                    {
                        double t = 2 * Math.PI * i / 72;
                        return new Pt(cx + rx * Math.Cos(t), cy + ry * Math.Sin(t));
                    }).ToList();
                }
                break;
            }
        }
    }

    // ---------- Text placement ----------

    public void BeginInsert(string kind)
    {
        PendingInsert = kind;
        // Placing text needs the ink path, which returns early unless recording is on.
        Recording = true;
        Selection.Clear();
        Changed?.Invoke();
    }

    public void CancelInsert()
    {
        if (PendingInsert is not null) { PendingInsert = null; Changed?.Invoke(); }
    }

    private void PlaceText(int board, InkEvent e)
    {
        bool sticky = PendingInsert == "sticky";
        PendingInsert = null;
        // Text boxes are 0.32 × 0.10 and sticky notes 0.24 × 0.24. Clamping keeps the whole box on
        // the page.
        double w = sticky ? 0.24 : 0.32, h = sticky ? 0.24 : 0.10;
        var t = new TextObj
        {
            X = Math.Clamp(e.X - 0.02, 0, 1 - w), Y = Math.Clamp(e.Y - 0.02, 0, 1 - h),
            W = w, H = h,
            Color = sticky ? "#FF222222" : Slot.Color,
            FontSize = sticky ? 30 : 34,
            Sticky = sticky,
            Fill = "#FFFFE680",
            Text = "",
        };
        ActiveBoard = board; SelBoard = board;     // the editor and colours address the page being decorated
        // The Select tool is forced so the next touch edits the new text instead of inking over
        // it.
        ToolOverride = ToolKind.Select;
        // The object is not on the page yet; CommitText adds it only if text was typed.
        RequestEdit?.Invoke(t, true);
        Changed?.Invoke();
    }

    public event Action<TextObj, bool>? RequestEdit;

    public void CommitText(TextObj t, bool isNew)
    {
        if (isNew) { if (!string.IsNullOrWhiteSpace(t.Text)) AddObject(t, true); return; }
        // Emptying an existing text deletes it, going through the selection path.
        if (string.IsNullOrWhiteSpace(t.Text)) { Selection.Clear(); Selection.Add(t.Id); DeleteSelection(); }
        else ReplaceObject(t);
    }

    // ---------- Selection ----------

    public bool HasSelection => Selection.Count > 0;

    public bool IsRecordingLesson => Recorder.Active;

    public IEnumerable<PageObject> SelectedObjects(int? board = null) =>
        CurrentPage(board ?? SelBoard).Objects.Where(o => Selection.Contains(o.Id));

    public Box? SelectionBounds
    {
        get
        {
            PageMath.Aspect = _aspect;
            Box? bounds = null;
            foreach (var o in SelectedObjects())
                bounds = bounds is { } u ? u.Union(o.Bounds) : o.Bounds;
            return bounds;
        }
    }

    private double Dist(Pt a, Pt b) { double dx = (a.X - b.X) * BoardAspect, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }

    private static Pt[] Corners(Box b) => new[]
    {
        new Pt(b.X, b.Y), new Pt(b.Right, b.Y), new Pt(b.Right, b.Bottom), new Pt(b.X, b.Bottom),
    };

    /// <summary>
    /// The rotate handle: just above the selection (below it near the page's
    /// top edge), or <c>null</c> when nothing unlocked is selected.
    /// </summary>
    public Pt? RotateHandle()
    {
        if (SelectionBounds is not { } b || !SelectedObjects().Any(o => !o.Locked)) return null;
        const double gap = 0.07;
        bool above = b.Y - gap > 0.02;
        return new Pt(b.X + b.W / 2, above ? b.Y - gap : Math.Min(0.98, b.Bottom + gap));
    }

    /// <summary>
    /// Turns the whole selection <paramref name="deg"/> about the centre of
    /// its bounds; locked objects stay as they are.
    /// </summary>
    public void RotateSelection(double deg)
    {
        PageMath.Aspect = _aspect;
        if (SelectionBounds is not { } b) return;
        double cx = b.X + b.W / 2, cy = b.Y + b.H / 2;
        EditSelected(o => o.Locked ? o : o.Rotated(deg, cx, cy));
    }

    /// <summary>Index of the box corner under <paramref name="p"/>, or -1.</summary>
    private int HitHandle(Box b, Pt p)
    {
        var c = Corners(b);
        for (int i = 0; i < 4; i++)
            if (Dist(c[i], p) < HandleRadius) return i;
        return -1;
    }

    /// <summary>The object under the pointer — a stroke needs to be REACHED, not enclosed.</summary>
    private PageObject? TopObjectAt(Page page, Pt p)
    {
        for (int i = page.Objects.Count - 1; i >= 0; i--)
        {
            var o = page.Objects[i];
            // A locked background image can never be picked, so taps fall through to the lasso.
            if (o is ImageObj im && im.IsBackground && o.Locked) continue;
            if (o is StrokeObj s)
            {
                // A stroke is hit within 0.018 plus half its width. A single-point stroke is
                // tested as a zero-length segment.
                double reach = 0.018 + s.Width / 1080.0 / 2;
                var pts = s.Points;
                for (int k = 0; k < pts.Length; k++)
                {
                    var a = pts[k]; var bk = k + 1 < pts.Length ? pts[k + 1] : a;
                    if (DistToSegment(p, a, bk) < reach) return o;
                }
            }
            else if (o.ContainsPoint(p)) return o;
        }
        return null;
    }

    private double DistToSegment(Pt p, Pt a, Pt b)
    {
        double ax = a.X * BoardAspect, ay = a.Y, bx = b.X * BoardAspect, by = b.Y;
        double px = p.X * BoardAspect, py = p.Y;
        double dx = bx - ax, dy = by - ay;
        double l2 = dx * dx + dy * dy;
        double t = l2 == 0 ? 0 : Math.Clamp(((px - ax) * dx + (py - ay) * dy) / l2, 0, 1);
        double cx = ax + t * dx, cy = ay + t * dy;
        return Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
    }

    /// <summary>
    /// Even-odd ray casting; points exactly on an edge may fall either way.
    /// </summary>
    private static bool InPolygon(Pt p, List<Pt> poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        }
        return inside;
    }

    public void ClearSelection()
    {
        if (Selection.Count == 0 && _lasso is null) return;
        Selection.Clear(); _lasso = null; Changed?.Invoke();
    }

    /// <summary>
    /// Drops ids from the selection that are no longer on the selection's page
    /// (erased, undone, or moved away).
    /// </summary>
    private void PruneSelection()
    {
        if (Selection.Count == 0) return;
        var live = new HashSet<Guid>(CurrentPage(SelBoard).Objects.Select(o => o.Id));
        Selection.RemoveWhere(id => !live.Contains(id));
    }

    // ---------- Input dispatch ----------

    private enum DragMode { None, Move, Resize, Lasso, Rotate }
    private DragMode _mode;
    /// <summary>
    /// What the pointer was over on Down, and whether it was already selected —
    /// a plain tap on a selected text opens its editor.
    /// </summary>
    private PageObject? _downObj;
    private bool _wasSelectedOnDown;
    private bool _moved;

    private Pt _last;
    private Pt _anchor;
    private int _handle;
    private Box _origBounds;
    private Dictionary<Guid, PageObject> _origObjs = new();
    private List<Pt>? _lasso;
    public List<Pt>? LassoPoints => _lasso;

    private Pt _rotCenter;     // the selection's box centre at Down, in unit-square coords
    private double _rotStart;  // atan2 at Down — the fixed reference every Move compares against

    public bool CanResizeSelection
    {
        // Needs something unlocked; rotated images and text cannot be resized.
        get
        {
            var objs = SelectedObjects().ToList();
            if (!objs.Any(o => !o.Locked)) return false;
            return SelectedObjects().All(o =>
                o is StrokeObj || (o is ImageObj im && im.Rotation == 0)
                || (o is TextObj t && t.Rotation == 0));
        }
    }

    private void HandleSelect(int board, InkEvent e)
    {
        var page = CurrentPage(board);
        var p = new Pt(e.X, e.Y);

        switch (e.Kind)
        {
            case InkKind.Down:
                if (board != SelBoard) Selection.Clear();
                SelBoard = board;
                if (Selection.Count > 0 && SelectionBounds is { } box)
                {
                    // The rotate handle is checked before corner handles, since near the top edge
                    // the two could overlap.
                    if (RotateHandle() is { } rh && Dist(rh, p) < 0.055)
                    {
                        _mode = DragMode.Rotate;
                        _rotCenter = new Pt(box.X + box.W / 2, box.Y + box.H / 2);
                        _origObjs = SelectedObjects().ToDictionary(o => o.Id);
                        // Angles are taken with x scaled by the aspect so a circular drag gives
                        // even rotation.
                        _rotStart = Math.Atan2(p.Y - _rotCenter.Y, (p.X - _rotCenter.X) * BoardAspect) * 180 / Math.PI;
                        // Each drag takes one checkpoint at Down, so Undo reverses the whole drag.
                        page.Checkpoint();
                        break;
                    }
                    int h = HitHandle(box, p);
                    if (h >= 0 && CanResizeSelection)
                    {
                        _mode = DragMode.Resize; _handle = h; _origBounds = box;
                        _origObjs = SelectedObjects().ToDictionary(o => o.Id);
                        // Corners are ordered clockwise from top-left, so index h+2 is the
                        // diagonal opposite.
                        _anchor = Corners(box)[(h + 2) % 4];   // opposite corner stays put
                        page.Checkpoint();
                        break;
                    }
                    // Anywhere on a selected object moves the whole selection.
                    if (TopObjectAt(page, p) is { } o0 && Selection.Contains(o0.Id))
                    {
                        _mode = DragMode.Move; _last = p; _moved = false;
                        _downObj = o0; _wasSelectedOnDown = true;
                        page.Checkpoint();
                        break;
                    }
                }
                var hit = TopObjectAt(page, p);
                _moved = false; _downObj = hit; _wasSelectedOnDown = hit is not null && Selection.Contains(hit.Id);
                if (hit is not null)
                {
                    Selection.Clear(); Selection.Add(hit.Id);
                    _mode = DragMode.Move; _last = p;
                    page.Checkpoint();
                }
                else
                {
                    Selection.Clear(); _mode = DragMode.Lasso; _lasso = new List<Pt> { p };
                }
                Changed?.Invoke();
                break;

            case InkKind.Move:
                if (_mode == DragMode.Move)
                {
                    double dx = p.X - _last.X, dy = p.Y - _last.Y;
                    _last = p;
                    // _moved becomes true only once one step exceeds 0.002, so a shaky tap still
                    // counts as a tap.
                    if (Math.Abs(dx) + Math.Abs(dy) > 0.002) _moved = true;
                    page.SetNoCheckpoint(page.Objects.Select(o => Selection.Contains(o.Id) && !o.Locked ? o.Moved(dx, dy) : o).ToList());
                    ContentLive?.Invoke();
                }
                else if (_mode == DragMode.Resize)
                {
                    var oc = Corners(_origBounds)[_handle];
                    double ddx = oc.X - _anchor.X, ddy = oc.Y - _anchor.Y;
                    double sx = Math.Abs(ddx) < 1e-6 ? 1 : (p.X - _anchor.X) / ddx;
                    double sy = Math.Abs(ddy) < 1e-6 ? 1 : (p.Y - _anchor.Y) / ddy;
                    // The larger axis ratio is used for both, keeping proportions, clamped to
                    // 0.05–20. For example, dragging a corner to 1.5× wide and 1.2× tall scales by
                    // 1.5.
                    double s = Math.Clamp(Math.Max(sx, sy), 0.05, 20);   // uniform, from the dragged corner
                    // Scaling always starts from the objects as they were at Down, so errors do
                    // not build up across moves.
                    page.SetNoCheckpoint(page.Objects.Select(o => _origObjs.TryGetValue(o.Id, out var b) && !b.Locked ? b.Scaled(s, s, _anchor.X, _anchor.Y) : o).ToList());
                    ContentLive?.Invoke();
                }
                else if (_mode == DragMode.Rotate)
                {
                    double now = Math.Atan2(p.Y - _rotCenter.Y, (p.X - _rotCenter.X) * BoardAspect) * 180 / Math.PI;
                    double delta = now - _rotStart;
                    // Snap to whole 15 degree steps whenever the raw angle sits within 4 degrees of one.
                    double snapped = Math.Round(delta / 15.0) * 15.0;
                    if (Math.Abs(delta - snapped) < 4.0) delta = snapped;
                    page.SetNoCheckpoint(page.Objects.Select(o => _origObjs.TryGetValue(o.Id, out var b) && !b.Locked ? b.Rotated(delta, _rotCenter.X, _rotCenter.Y) : o).ToList());
                    ContentLive?.Invoke();
                }
                else if (_mode == DragMode.Lasso && _lasso is not null)
                {
                    var lp = _lasso[^1];
                    if (Math.Abs(lp.X - p.X) + Math.Abs(lp.Y - p.Y) > 0.004) { _lasso.Add(p); LiveChanged?.Invoke(); }
                }
                break;

            case InkKind.Up:
                if (_mode == DragMode.Lasso && _lasso is not null)
                {
                    var poly = _lasso; _lasso = null;
                    if (poly.Count >= 3)
                    {
                        foreach (var o in page.Objects)
                        {
                            if (o is ImageObj bg && bg.IsBackground && o.Locked) continue;
                            // A stroke is lassoed if any of its points is inside; other objects
                            // only if their box centre is inside.
                            bool inside = o is StrokeObj s
                                ? s.Points.Any(pt => InPolygon(pt, poly))
                                : InPolygon(new Pt(o.Bounds.X + o.Bounds.W / 2, o.Bounds.Y + o.Bounds.H / 2), poly);
                            if (inside) Selection.Add(o.Id);
                        }
                    }
                }
                else if (_mode is DragMode.Move or DragMode.Resize or DragMode.Rotate) Note.Dirty = true;
                // A tap without a real drag on a text that was already selected:
                // drop the Down-time checkpoint and open the editor.
                if (_mode == DragMode.Move && !_moved && _wasSelectedOnDown && _downObj is TextObj td)
                {
                    // A tap only took a checkpoint; undoing it removes that empty step before the
                    // editor opens.
                    page.Undo(); Note.Dirty = true;
                    RequestEdit?.Invoke(td, false);
                }
                _mode = DragMode.None;
                Changed?.Invoke();
                break;
        }
    }

    // ---------- Object editing ----------

    private void EditSelected(Func<PageObject, PageObject> map)
    {
        var page = CurrentPage(SelBoard);
        // A mapping that returns null deletes the object.
        page.Set(page.Objects.Select(o => Selection.Contains(o.Id) ? map(o) : o)
                             .Where(o => o is not null).Select(o => o!).ToList());
        Note.Dirty = true;
        PruneSelection();                               // drop ids of objects the edit removed
        Changed?.Invoke();
    }

    public void DeleteSelection()
    {
        if (!HasSelection) return;
        EditSelected(o => o.Locked ? o : null!);   // locked objects stay
    }

    public void DuplicateSelection()
    {
        if (!HasSelection) return;
        var page = CurrentPage(SelBoard);
        var copies = SelectedObjects().Select(o => o.Duplicate().Moved(0.03, 0.03)).ToList();
        page.AddRange(copies);
        Selection.Clear();
        foreach (var c in copies) Selection.Add(c.Id);
        Note.Dirty = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// The clipboard is static, so it is shared by every controller in the process.
    /// </summary>
    private static List<PageObject> _clipboard = new();
    public void CopySelection() { if (HasSelection) _clipboard = SelectedObjects().Select(o => o.Duplicate()).ToList(); }
    public void CutSelection() { CopySelection(); DeleteSelection(); }
    public void Paste()
    {
        if (_clipboard.Count == 0) return;
        var page = ActivePage; SelBoard = ActiveBoard;
        var copies = _clipboard.Select(o => o.Duplicate().Moved(0.03, 0.03)).ToList();
        page.AddRange(copies);
        // The next paste copies the objects just pasted, so each paste lands 0.03 further along.
        _clipboard = copies.Select(c => c.Duplicate()).ToList();   // pasting twice cascades
        Selection.Clear();
        foreach (var c in copies) Selection.Add(c.Id);
        Note.Dirty = true;
        Changed?.Invoke();
    }
    public bool CanPaste => _clipboard.Count > 0;

    public void BringToFront()
    {
        if (!HasSelection) return;
        var page = CurrentPage(SelBoard);
        page.Set(page.Objects.Where(o => !Selection.Contains(o.Id)).Concat(page.Objects.Where(o => Selection.Contains(o.Id))).ToList());
        Note.Dirty = true;
        Changed?.Invoke();
    }

    public void SendToBack()
    {
        if (!HasSelection) return;
        var page = CurrentPage(SelBoard);
        page.Set(page.Objects.Where(o => Selection.Contains(o.Id)).Concat(page.Objects.Where(o => !Selection.Contains(o.Id))).ToList());
        Note.Dirty = true;
        Changed?.Invoke();
    }

    public void ToggleLockSelection()
    {
        if (!HasSelection) return;
        // If any selected object is unlocked, everything is locked; otherwise everything is
        // unlocked.
        bool lockAll = SelectedObjects().Any(o => !o.Locked);
        EditSelected(o => o with { Locked = lockAll });
    }

    public void SelectAll()
    {
        var page = ActivePage; SelBoard = ActiveBoard;
        Selection.Clear();
        foreach (var o in page.Objects)
            if (o is not ImageObj im || !im.IsBackground || !o.Locked) Selection.Add(o.Id);
        ToolOverride = ToolKind.Select;
        Changed?.Invoke();
    }

    public void ReplaceObject(PageObject updated)
    {
        var page = CurrentPage(SelBoard);
        page.Set(page.Objects.Select(o => o.Id == updated.Id ? updated : o).ToList());
        Note.Dirty = true;
        Changed?.Invoke();
    }

    public void AddObject(PageObject o, bool select = true)
    {
        var page = ActivePage; SelBoard = ActiveBoard;
        page.Add(o);
        Note.Dirty = true;
        if (select) { Selection.Clear(); Selection.Add(o.Id); }
        Changed?.Invoke();
    }

    // ---------- Actions ----------

    public void Execute(BoardAction a)
    {
        // Only these actions go into the lesson journal; pen slots and other actions are not
        // journalled here.
        if (Recorder.Active && a is BoardAction.Clear or BoardAction.Highlighter or BoardAction.Laser or BoardAction.Select
                or BoardAction.PrevPage or BoardAction.NextPage or BoardAction.NewPage or BoardAction.Undo or BoardAction.Redo) Recorder.Action(a);
        switch (a)
        {
            case BoardAction.None: return;
            case BoardAction.Clear: ClearPages(); break;
            case BoardAction.Slot1: SelectSlot(0); Recording = true; break;   // choosing a pen starts recording ink
            case BoardAction.Slot2: SelectSlot(1); Recording = true; break;
            case BoardAction.Slot3: SelectSlot(2); Recording = true; break;
            case BoardAction.Eraser: ToolOverride = ToolKind.Eraser; Recording = true; Selection.Clear(); break;
            case BoardAction.Highlighter: ToolOverride = ToolKind.Highlighter; Recording = true; Selection.Clear(); break;
            case BoardAction.Laser: ToolOverride = ToolKind.Laser; Recording = true; Selection.Clear(); break;
            case BoardAction.Select: ToolOverride = ToolKind.Select; Recording = true; PendingInsert = null; break;
            case BoardAction.TextTool: BeginInsert("text"); break;
            case BoardAction.StickyTool: BeginInsert("sticky"); break;
            case BoardAction.PrevPage: Go(-1); break;
            case BoardAction.NextPage: Go(+1); break;
            case BoardAction.NewPage: AddPageAfterCurrent(); break;
            case BoardAction.Undo:
                // A deleted page comes back first; otherwise the page's own undo.
                if (!UndoDelete()) ActivePage.Undo();
                Note.Dirty = true;
                PruneSelection();
                break;
            case BoardAction.Redo: ActivePage.Redo(); Note.Dirty = true; PruneSelection(); break;
            case BoardAction.SwapBoards: CancelAllLive(); Settings.BoardsSwapped = !Settings.BoardsSwapped; Settings.Save(); break;
            case BoardAction.WidthUp: Slot.Width = Math.Min(40, Slot.Width + 1); Settings.Save(); break;
            case BoardAction.WidthDown: Slot.Width = Math.Max(1, Slot.Width - 1); Settings.Save(); break;
            case BoardAction.ToggleSidebar: Settings.SidebarVisible = !Settings.SidebarVisible; Settings.Save(); break;
            default: UiAction?.Invoke(a); break;
        }
        Changed?.Invoke();
    }

    public void SelectSlot(int i) { ActiveSlot = Math.Clamp(i, 0, 2); ToolOverride = null; Selection.Clear(); }

    public void SetActiveColor(string argb)
    {
        if (Tool == ToolKind.Select && HasSelection)
        {
            EditSelected(o => o is StrokeObj s ? s with { Color = argb } :
                              o is TextObj t ? (t.Sticky ? t with { Fill = argb } : t with { Color = argb }) : o);
        }
        else
        {
            Slot.Color = argb;
            // Choosing a colour while the slot is an eraser or laser turns it back into a pen, so
            // the colour can be seen.
            if (Slot.Tool is ToolKind.Eraser or ToolKind.Laser) Slot.Tool = ToolKind.Pen;
            ToolOverride = null;
        }
        Settings.RecentColors.Remove(argb);
        Settings.RecentColors.Insert(0, argb);
        // Recent colours are most recent first and hold at most 12, with no duplicates.
        if (Settings.RecentColors.Count > 12) Settings.RecentColors.RemoveAt(12);
        Settings.Save();
        Changed?.Invoke();
    }

    public void ClearPages()
    {
        // Two boards: only the active page is cleared.
        if (BoardCount == 2) ActivePage.Clear();
        else CurrentPage(1).Clear();
        Selection.Clear();
        Note.Dirty = true;
    }

    public void Go(int delta)
    {
        int b = BoardCount == 2 ? ActiveBoard : 1;
        var list = Note.PagesOf(b);
        if (Split)
        {
            // In a split spread the arrow moves the half last used; the other
            // half keeps what it was showing.
            int h = Math.Clamp(HalfIdx(ActHalf) + delta, 0, list.Count - 1);
            // The right page is read before Cur[1] changes, so the right half stays on its page.
            if (ActHalf == 0) { var r = list[RightIdx]; Cur[1] = h; _rightPage = r; }
            else _rightPage = list[h];
            Selection.Clear();
            return;
        }
        Cur[b] = Math.Clamp(Cur[b] + delta, 0, list.Count - 1);
        Selection.Clear();
    }

    public void GoTo(int board, int index)
    {
        var list = Note.PagesOf(board);
        if (index < 0 || index >= list.Count) return;
        Recorder.Page(board, index);
        Cur[board] = index; ActiveBoard = board;
        Selection.Clear(); Changed?.Invoke();
    }

    public void AddPageAfterCurrent()
    {
        int b = BoardCount == 2 ? ActiveBoard : 1;
        var list = Note.PagesOf(b);
        if (Split)
        {
            int h = HalfIdx(ActHalf);
            var blank = new Page { Template = list[h].Template };
            // The other half's page is taken before inserting, since the insert shifts indices
            // after h.
            var held = list[HalfIdx(1 - ActHalf)];        // the other half's page mustn't move
            list.Insert(h + 1, blank);
            if (ActHalf == 0) { Cur[1] = h + 1; _rightPage = held; }
            else { Cur[1] = list.IndexOf(held); _rightPage = blank; }
            Selection.Clear(); Note.Dirty = true;
            Changed?.Invoke();
            return;
        }
        list.Insert(Cur[b] + 1, new Page { Template = CurrentPage(b).Template });
        Cur[b] += 1;
        Selection.Clear(); Note.Dirty = true;
        Changed?.Invoke();
    }

    public void DeletePage(int board, int index)
    {
        var list = Note.PagesOf(board);
        if (index < 0 || index >= list.Count) return;
        var removed = list[index];
        // Recorded before removal so the reader stays on the same page if it survives.
        var current = list[Cur[board]];
        // An index of -1 marks the only page, whose place a blank takes.
        _deleted.Push((board, list.Count == 1 ? -1 : index, removed));      // kept whole, for undo
        if (list.Count == 1) list[0] = new Page();   // a board cannot hold zero pages
        else list.RemoveAt(index);
        int reindexed = list.IndexOf(current);
        // If the current page was the one deleted, the next page at that index is shown, clamped
        // to the end.
        Cur[board] = reindexed >= 0 ? reindexed : Math.Clamp(index, 0, list.Count - 1);
        Selection.Clear(); Note.Dirty = true;
        Changed?.Invoke();
    }

    // -------- Page management --------

    public bool CanUndoDelete => _deleted.Count > 0;

    /// <returns>True when a deleted page was put back — false leaves the stroke undo to other code.</returns>
    public bool UndoDelete()
    {
        if (_deleted.Count == 0) return false;
        var (board, index, page) = _deleted.Pop();
        var list = Note.PagesOf(board);
        // When the only page was deleted, the blank put in its place is replaced rather than kept
        // beside it.
        if (list.Count == 1 && list[0].IsEmpty && index < 0) list[0] = page;   // replaces the blank left by deleting the only page
        else list.Insert(Math.Clamp(index, 0, list.Count), page);
        Cur[board] = Math.Clamp(index, 0, list.Count - 1);
        ActiveBoard = board;
        Note.Dirty = true;
        Changed?.Invoke();
        return true;
    }

    public void MovePage(int board, int from, int to)
    {
        var list = Note.PagesOf(board);
        if (from < 0 || from >= list.Count || to < 0 || to >= list.Count || from == to) return;
        var keep = list[Cur[board]];                 // the reader stays on the page, wherever it went
        var moved = list[from];
        list.RemoveAt(from);
        list.Insert(to, moved);
        Cur[board] = list.IndexOf(keep);
        Note.Dirty = true;
        Changed?.Invoke();
    }

    public void DuplicatePage(int board, int index)
    {
        var list = Note.PagesOf(board);
        if (index < 0 || index >= list.Count) return;
        var src = list[index];
        var copy = new Page { Template = src.Template };
        // Copies share the page objects; the list is new, but the objects themselves are not
        // duplicated.
        copy.SetNoCheckpoint(src.Objects.ToList());    // one undo step, not one per object
        list.Insert(index + 1, copy);
        Cur[board] = index + 1; ActiveBoard = board;
        Selection.Clear(); Note.Dirty = true;
        Changed?.Invoke();
    }

    /// <summary>A blank page inserted at <paramref name="index"/>.</summary>
    public void InsertBlank(int board, int index)
    {
        var list = Note.PagesOf(board);
        index = Math.Clamp(index, 0, list.Count);
        // A new page takes the template of the page it is inserted before, or of the last page
        // when appended. An empty list falls back to "blank".
        list.Insert(index, new Page { Template = list.Count > 0 ? list[Math.Min(index, list.Count - 1)].Template : "blank" });
        Cur[board] = index; ActiveBoard = board;
        Selection.Clear(); Note.Dirty = true;
        Changed?.Invoke();
    }

    public void ClearPage(int board, int index)
    {
        var list = Note.PagesOf(board);
        if (index < 0 || index >= list.Count) return;
        list[index].Clear();
        Note.Dirty = true;
        Changed?.Invoke();
    }

    /// <summary>"01-03" style label: board number then in-board page, both two-digit.</summary>
    public string PageLabel(int board) => $"{board:00}-{Cur[board] + 1:00}";

    public void Notify() => Changed?.Invoke();

    public void SetBackground(BackgroundKind kind)
    {
        Note.Background = kind;
        Settings.Background = kind;
        var s = Settings.Slots[0];
        bool toWhite = kind == BackgroundKind.Whiteboard;
        // Pen 1 is flipped between black and white when the background changes, so it stays
        // visible. Other colours are left alone.
        if (toWhite && s.Color.Equals("#FFFFFFFF", StringComparison.OrdinalIgnoreCase))
            s.Color = "#FF000000";
        else if (!toWhite && (kind == BackgroundKind.Blackboard || kind == BackgroundKind.Greenboard)
                 && s.Color.Equals("#FF000000", StringComparison.OrdinalIgnoreCase))
            s.Color = "#FFFFFFFF";
        Settings.Save(); Note.Dirty = true;
        Changed?.Invoke();
    }

    public BackgroundKind NextBoard() => Note.Background switch
    {
        BackgroundKind.Blackboard => BackgroundKind.Whiteboard,
        BackgroundKind.Greenboard => BackgroundKind.Blackboard,
        _ => BackgroundKind.Greenboard,
    };

    public bool RestoreInk(int board, Guid textId, IReadOnlyList<PageObject> originals)
        => RestoreInk(board, CurrentPage(board), textId, originals);

    /// <summary>True when the page belongs to the current note.</summary>
    public bool OwnsPage(Page page) => Note.Board1.Contains(page) || Note.Board2.Contains(page);

    public bool RestoreInk(int board, Page page, Guid textId, IReadOnlyList<PageObject> originals)
    {
        // A page left over from an earlier note is refused, so late callbacks cannot edit it.
        if (!OwnsPage(page)) return false;
        if (!page.Objects.Any(o => o.Id == textId)) return false;
        // The restored objects go on top, after the removed text's neighbours.
        var next = page.Objects.Where(o => o.Id != textId).Concat(originals).ToList();
        page.Set(next);
        Selection.Clear();
        Note.Dirty = true;
        Changed?.Invoke();
        return true;
    }

    public bool ReplaceStrokes(int board, IReadOnlyCollection<Guid> ids, PageObject replacement)
        => ReplaceStrokes(board, CurrentPage(board), ids, replacement);

    public bool ReplaceStrokes(int board, Page page, IReadOnlyCollection<Guid> ids, PageObject replacement)
    {
        if (!OwnsPage(page)) return false;
        // Sources are validated before any removal so ordinary ink replaces atomically.
        if (!ids.All(id => page.Objects.Any(o => o.Id == id))) return false;
        var next = page.Objects.Where(o => !ids.Contains(o.Id)).ToList();
        next.Add(replacement);
        page.Set(next);
        Selection.Clear();
        Note.Dirty = true;
        if (ReferenceEquals(page, CurrentPage(board))) ActiveBoard = board;
        Changed?.Invoke();
        return true;
    }

    // ---------- Lesson recording ----------

    public void StartLessonRecording()
    {
        Recorder.Start(BoardAspect, BoardCount == 2, Note.Background, Note.PureColor);
        // Re-recording supersedes whatever the file already carried.
        Note.Journal = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Finishes the recording and attaches it to the note. Everything that was
    /// drawn remains in the note's ordinary objects.
    /// </summary>
    public void StopLessonRecording()
    {
        if (!Recorder.Active) return;
        Recorder.Stop();
        // Nothing recorded: attach nothing.
        Note.Journal = Recorder.Events.Count == 0 ? null : new Journal
        {
            Events = Recorder.Events, Aspect = Recorder.Aspect,
            Dual = Recorder.Dual, Background = Recorder.Background,
            PureColor = Recorder.PureColor,
        };
        Note.Dirty = true;
        Changed?.Invoke();
    }
}
