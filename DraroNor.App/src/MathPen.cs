using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DraroNor.App.Controls;
using DraroNor.App.Recognition;
using DraroNor.App.Rendering;
using DraroNor.Core;
using DraroNor.Core.Model;
using Page = DraroNor.Core.Model.Page;

namespace DraroNor.App;

/// <summary>
/// Maths pen: write a sum and "=", or numbers under each other with a line under them, and a
/// Calculate button comes up beside it; a tap reads the ink and writes the answer on the page
/// after it. Only while the smart pen is off, as the two would read the same ink.
/// </summary>
public sealed class MathPen
{
    private readonly BoardController _c;
    private readonly Func<int, BoardView> _view;
    private readonly Popup _pop = new() { Placement = PlacementMode.Relative, AllowsTransparency = true, StaysOpen = true };
    private Target? _target;
    private BoardView? _shown;
    private bool _busy;

    /// <summary>A sum found on a page: the ink of each row to read (one row for "a + b =", one per
    /// number for a column), the "=" or the rule it ends in, and which of the two it is.</summary>
    private sealed record Target(int Board, Page Page, List<HashSet<Guid>> Rows, HashSet<Guid> Marks, Box End, bool Column);

    public MathPen(BoardController c, Func<int, BoardView> view)
    {
        _c = c;
        _view = view;
        c.StrokeCommitted += OnStroke;
        // The button goes when the pen is switched off, the page turns or its ink is rubbed out.
        c.Changed += () =>
        {
            if (_target is not { } t) return;
            if (!On || t.Page != _c.CurrentPage(t.Board) || !t.Rows.Append(t.Marks).All(Present)) Hide();
        };
    }

    private static bool On => Svc.Settings.MathPen && !Svc.Settings.SmartPen;

    /// <summary>Removes the Calculate button.</summary>
    public void Hide()
    {
        _pop.IsOpen = false;
        _target = null;
        if (_shown != null) { _shown.ViewChanged -= Place; _shown.IsVisibleChanged -= OnVisible; _shown = null; }
    }

    private bool Present(HashSet<Guid> ids) =>
        _target != null && _target.Page.Objects.Count(o => ids.Contains(o.Id)) == ids.Count;

    // ---------- Finding a sum ----------

    private static bool Ink(StrokeObj s) => s.Shape == null && s.Tool == ToolKind.Pen;

    /// <summary>A stroke much wider than tall: a bar of "=", a minus or a rule. Widths are in
    /// height units (times the aspect), as everywhere on the board.</summary>
    private static bool Flat(Box b, double aspect, double ratio) => b.W * aspect >= 0.008 && b.H <= ratio * b.W * aspect;

    private void OnStroke(int board, StrokeObj s)
    {
        if (!On) { Hide(); return; }
        if (!Ink(s)) return;
        var page = _c.CurrentPage(board);
        double aspect = Math.Max(0.5, _c.BoardAspect);
        var ink = page.Objects.OfType<StrokeObj>().Where(o => Ink(o) && o.Id != s.Id).ToList();
        var t = FindSum(board, page, s, ink, aspect) ?? FindColumn(board, page, s, ink, aspect);
        if (t != null) Show(t);
    }

    /// <summary>
    /// The stroke just written is the second bar of an "=": a short flat stroke over or under
    /// another of about its length. The sum is the ink on that line running left from the "=".
    /// </summary>
    private static Target? FindSum(int board, Page page, StrokeObj s, List<StrokeObj> ink, double aspect)
    {
        Box a = s.Bounds;
        double aw = a.W * aspect;
        if (!Flat(a, aspect, 0.35) || aw > 0.1) return null;
        StrokeObj? bar = ink.Where(o =>
        {
            Box b = o.Bounds;
            double bw = b.W * aspect, dy = Math.Abs(b.Y + b.H / 2 - (a.Y + a.H / 2));
            double overlap = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
            return Flat(b, aspect, 0.35) && bw <= 0.1 && bw > aw / 2 && bw < aw * 2
                && overlap > 0.5 * Math.Min(a.W, b.W) && dy > 0.004 && dy < 0.8 * Math.Max(aw, bw);
        }).LastOrDefault();
        if (bar == null) return null;
        Box eq = a.Union(bar.Bounds);
        // An "=" is about as wide as a digit is tall: that sets the line and the gap between marks.
        double unit = Math.Max(eq.W * aspect, 0.02), cy = eq.Y + eq.H / 2, left = eq.X;
        var rest = ink.Where(o => o.Id != bar.Id && o.Bounds.Right <= eq.X + eq.W * 0.3
                                  && Math.Abs(o.Bounds.Y + o.Bounds.H / 2 - cy) < 1.2 * unit).ToList();
        var sum = new HashSet<Guid>();
        for (bool grew = true; grew;)
        {
            grew = false;
            foreach (var o in rest.Where(o => !sum.Contains(o.Id) && (left - o.Bounds.Right) * aspect < 1.5 * unit).ToList())
            {
                sum.Add(o.Id);
                left = Math.Min(left, o.Bounds.X);
                grew = true;
            }
        }
        // Two numbers and a sign take three strokes at the least.
        return sum.Count < 3 ? null : new Target(board, page, [sum], [s.Id, bar.Id], eq, false);
    }

    /// <summary>
    /// The stroke just written is a rule: a long flat line. The ink standing right over it, read
    /// upwards while the gaps stay small, is cut into rows, one number (with its sign) each.
    /// </summary>
    private static Target? FindColumn(int board, Page page, StrokeObj s, List<StrokeObj> ink, double aspect)
    {
        Box rule = s.Bounds;
        if (rule.W * aspect < 0.06 || !Flat(rule, aspect, 0.15)) return null;
        // A sign may stand a little left of the numbers, past the start of the rule.
        var over = ink.Where(o =>
        {
            double cx = o.Bounds.X + o.Bounds.W / 2;
            return cx > rule.X - 0.3 * rule.W && cx < rule.Right + 0.05 * rule.W && o.Bounds.Bottom <= rule.Bottom;
        }).OrderByDescending(o => o.Bounds.Bottom).ToList();
        var group = new List<StrokeObj>();
        double top = rule.Y, tall = 0;
        for (bool grew = true; grew;)
        {
            grew = false;
            foreach (var o in over.Where(o => !group.Contains(o) && o.Bounds.Bottom > top - Math.Max(0.05, 0.6 * tall)).ToList())
            {
                group.Add(o);
                top = Math.Min(top, o.Bounds.Y);
                if (!Flat(o.Bounds, aspect, 0.35)) tall = Math.Max(tall, o.Bounds.H);
                grew = true;
            }
        }
        // Rows from the top: a stroke whose middle is inside the row's height belongs to it.
        var rows = new List<(Box Box, HashSet<Guid> Ids)>();
        foreach (var o in group.OrderBy(o => o.Bounds.Y))
        {
            double cy = o.Bounds.Y + o.Bounds.H / 2;
            int i = rows.FindIndex(r => cy >= r.Box.Y && cy <= r.Box.Bottom);
            if (i < 0) rows.Add((o.Bounds, [o.Id]));
            else { rows[i].Ids.Add(o.Id); rows[i] = (rows[i].Box.Union(o.Bounds), rows[i].Ids); }
        }
        return rows.Count < 2 ? null : new Target(board, page, rows.Select(r => r.Ids).ToList(), [s.Id], rule, true);
    }

    // ---------- The button ----------

    private void Show(Target t)
    {
        Hide();
        _target = t;
        _shown = _view(t.Board);
        _shown.ViewChanged += Place;
        _shown.IsVisibleChanged += OnVisible;
        var pill = new Border
        {
            Background = Theme.Accent, CornerRadius = new CornerRadius(22), Margin = new Thickness(6, 6, 12, 14),
            Padding = new Thickness(18, 8, 18, 8), Cursor = Cursors.Hand, Effect = Theme.Shadow(),
            Child = new TextBlock
            {
                Text = "= " + Loc.T("calculate"), FontFamily = Theme.Ui, FontSize = 20,
                FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
            },
        };
        pill.MouseLeftButtonUp += (_, e) => { e.Handled = true; Calculate(); };
        _pop.Child = pill;
        _pop.PlacementTarget = _shown;
        Place();
        _pop.IsOpen = true;
    }

    /// <summary>Right of the "=" or of the rule's end, at its height, through the view's zoom and pan.</summary>
    private void Place()
    {
        if (_target is not { } t || _shown == null) return;
        var (x, y) = _shown.PageToView(t.End.Right, t.End.Y + t.End.H / 2);
        _pop.HorizontalOffset = x + 6;
        _pop.VerticalOffset = y - 30;
    }

    /// <summary>The board went out of sight (desktop, another view): the popup would float on alone.</summary>
    private void OnVisible(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is false) Hide();
    }

    // ---------- Reading and answering ----------

    private async void Calculate()
    {
        var t = _target;
        Hide();
        if (t == null || _busy || !_c.OwnsPage(t.Page)) return;
        _busy = true;
        try
        {
            double aspect = Math.Max(0.5, _c.BoardAspect);
            var expr = "";
            foreach (var ids in t.Rows)
            {
                var row = t.Page.Objects.OfType<StrokeObj>().Where(o => ids.Contains(o.Id)).ToList();
                if (row.Count == 0) return;                  // rubbed out meanwhile
                var cands = await HandwritingService.InkCandidatesAsync(row, aspect, "en");
                string? read;
                if (!t.Column) read = cands.Select(Norm).FirstOrDefault(Works);
                else
                {
                    // A row of a column is a number with its sign, if one is written; without one
                    // it is added to the rows above it.
                    read = cands.Select(Norm).Where(n => n.Length > 0)
                        .Select(n => "+−×÷".Contains(n[0]) ? n : "+" + n).FirstOrDefault(n => Works("0" + n));
                }
                if (read == null) { Svc.Toast?.Invoke(Loc.T(cands.Count == 0 ? "smartnoread" : "smartnomath")); return; }
                expr += read;
            }
            Write(t, Fmt(CalcEngine.Evaluate(expr, Svc.Settings.MathDegrees)));
        }
        catch (Exception ex) { Svc.Log("mathpen: " + ex); Svc.Toast?.Invoke(ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>The answer as text in the ink's colour and about its height: after the "=" on the
    /// same line, or under the rule, ending where it ends.</summary>
    private void Write(Target t, string answer)
    {
        if (!_c.OwnsPage(t.Page)) return;
        double aspect = Math.Max(0.5, _c.BoardAspect);
        var ink = t.Page.Objects.OfType<StrokeObj>().Where(o => t.Rows.Any(r => r.Contains(o.Id))).ToList();
        if (ink.Count == 0) return;
        // The body of the writing: signs and bars are lower than the digits.
        double h = ink.Where(o => !Flat(o.Bounds, aspect, 0.35)).Select(o => o.Bounds.H).DefaultIfEmpty(0.04).Max();
        var txt = new TextObj { Text = answer, Color = ink[^1].Color, FontSize = Math.Clamp(h * 1080 / 0.85, 22, 140) };
        var (w, th) = PageRenderer.MeasureLine(txt, aspect);
        Box e = t.End;
        double x = t.Column ? e.Right - w : e.Right + 0.01 / aspect;
        double y = t.Column ? e.Bottom + 0.005 : e.Y + e.H / 2 - th / 2;
        txt = txt with { W = w, H = th, X = Math.Clamp(x, 0, Math.Max(0, 1 - w)), Y = Math.Clamp(y, 0, Math.Max(0, 1 - th)) };
        t.Page.Add(txt);
        _c.Note.Dirty = true;
        _c.Notify();
    }

    // ---------- Pure logic ----------

    /// <summary>
    /// A handwriting reading in the calculator's spelling: multiplication signs and an "x" between
    /// digits become ×, division signs ÷, dashes −, spaces and a final "=" go.
    /// </summary>
    public static string Norm(string read)
    {
        var s = new string(read.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).TrimEnd('=');
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            bool digits = i > 0 && i < s.Length - 1 && (char.IsDigit(s[i - 1]) || s[i - 1] == ')') && (char.IsDigit(s[i + 1]) || s[i + 1] == '(');
            sb.Append(ch switch
            {
                'x' or 'X' when digits => '×',
                '*' or '·' or '∙' or '•' => '×',
                ':' => '÷',
                '-' or '–' or '—' or '_' or '~' => '−',
                _ => ch,
            });
        }
        return sb.ToString();
    }

    /// <summary>A reading worth answering: it has a digit, the calculator evaluates it, and it is
    /// more than a bare number.</summary>
    public static bool Works(string expr)
    {
        if (!expr.Any(char.IsDigit) || double.TryParse(expr.Replace('−', '-'), NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return false;
        try { CalcEngine.Evaluate(expr, Svc.Settings.MathDegrees); return true; }
        catch (Exception) { return false; }
    }

    /// <summary>An answer as the calculator shows it.</summary>
    public static string Fmt(double v) => CalcEngine.Format(v);
}
