/*
 * A WPF Canvas that shows a round, draggable head and, beside it, a collapsible panel with an
 * expression calculator and a row of buttons supplied by the caller. Mouse handlers on the head
 * separate a tap from a drag using a 12-pixel threshold. A tap calls Toggle; a drag calls Place,
 * which keeps the head on the canvas and puts the panel to its left or right. Key presses go
 * through Press, which edits the _expr string, and then ShowExpr, which copies it to _display and
 * shows a live result in _history. Changing mode, angle unit or the history view rebuilds the
 * whole panel through BuildPanelKeep, which must first detach the shared _history and _display
 * text blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DraroNor.App.Controls;
using DraroNor.Core;

namespace DraroNor.App.Tools;

/// <summary>A draggable floating bubble with a calculator panel anchored to it.</summary>
public sealed class QuickBubble : Canvas
{
    /// <summary>
    /// The 72-pixel head. Its Canvas Left/Top are the anchor that the panel is placed from, and
    /// they are NaN until the first Place call.
    /// </summary>
    private readonly Border _head;
    private readonly Border _panel;
    /// <summary>
    /// Created once and reused by every BuildPanel call. A WPF element can have only one parent, so
    /// they must be taken out of the old layout before a rebuild.
    /// </summary>
    private readonly TextBlock _display = new(), _history = new();
    /// <summary>
    /// _down is the pointer position at press time and _origin is the head position at that moment.
    /// During a drag the head moves to _origin plus (current pointer − _down).
    /// </summary>
    private Point _down, _origin;
    /// <summary>
    /// _pressed is set only by a press on the head. The move and release handlers check it, so a
    /// release that started elsewhere does not toggle the panel.
    /// </summary>
    private bool _dragging, _pressed;
    private readonly List<(string icon, string? label, Action act)> _quick;
    /// <summary>
    /// _deg is passed to CalcEngine.Evaluate as the angle flag, and _sci selects the wide keypad.
    /// _justEvaluated stays true right after "=" so that the next input decides whether to extend
    /// the result or start over.
    /// </summary>
    private bool _deg = true, _sci, _justEvaluated;
    /// <summary>
    /// Holds the keypad glyphs (−, ×, ÷) and function tokens as typed. Only − is translated, by
    /// Tidy, before evaluation.
    /// </summary>
    private string _expr = "";
    /// <summary>
    /// Entries have the form "expr = result", oldest first, and there are at most 30.
    /// </summary>
    private readonly List<string> _hist = new();
    private bool _showHist;
    private double _mem;
    /// <summary>
    /// Invoked after the close button has hidden the whole bubble.
    /// </summary>
    public Action? Closed;

    public QuickBubble(IEnumerable<(string icon, string? label, Action act)> quickTools)
    {
        // A null background is not hit-testable, so clicks on empty parts of the canvas reach
        // whatever lies underneath.
        Background = null;
        _head = new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(36),
            Background = Theme.Accent,
            Cursor = Cursors.Hand,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(3),
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.45 },
            Child = new TextBlock
            {
                Text = "\uE8EF",
                FontFamily = Theme.Icons,
                FontSize = 30,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        _head.MouseLeftButtonDown += (_, e) =>
        {
            _pressed = true;
            _dragging = false;
            _down = e.GetPosition(this);
            _origin = new Point(GetLeft(_head), GetTop(_head));
            // Capturing the mouse keeps move and release events coming to the head even when a
            // fast drag leaves the 72-pixel circle.
            _head.CaptureMouse();
            e.Handled = true;
        };
        _head.MouseMove += (_, e) =>
        {
            if (!_pressed) return;
            var p = e.GetPosition(this);
            // Uses Manhattan distance. For example, moving 8 right and 5 down gives 13, which
            // starts a drag; once started, the drag lasts for the rest of this press.
            if (!_dragging && (Math.Abs(p.X - _down.X) + Math.Abs(p.Y - _down.Y) > 12)) _dragging = true;
            if (_dragging) Place(_origin.X + p.X - _down.X, _origin.Y + p.Y - _down.Y);
        };
        _head.MouseLeftButtonUp += (_, e) =>
        {
            if (!_pressed) return;
            _pressed = false;
            _head.ReleaseMouseCapture();
            // A release that never crossed the threshold counts as a tap.
            if (!_dragging) Toggle();
            e.Handled = true;
        };

        // Copied to a list so that each rebuild can enumerate the tools again.
        _quick = quickTools.ToList();
        _panel = new Border
        {
            Background = Theme.PanelSolid,
            CornerRadius = new CornerRadius(22),
            BorderBrush = Theme.Outline,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            Visibility = Visibility.Collapsed,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.4 },
        };
        _panel.MouseLeftButtonDown += (_, e) => e.Handled = true; // clicks on the panel don't fall through to the canvas
        _history.FontSize = 15;
        _history.Foreground = Theme.SubText;
        _history.TextAlignment = TextAlignment.Center;
        _history.Margin = new Thickness(8, 0, 8, 0);
        _history.Text = " ";
        _history.TextTrimming = TextTrimming.CharacterEllipsis;
        _history.FlowDirection = FlowDirection.LeftToRight;
        _display.FontSize = 40;
        _display.FontWeight = FontWeights.SemiBold;
        _display.Foreground = Theme.Text;
        _display.TextAlignment = TextAlignment.Center;
        _display.Margin = new Thickness(8, 0, 8, 8);
        _display.Text = "0";
        _display.TextTrimming = TextTrimming.CharacterEllipsis;
        _display.FlowDirection = FlowDirection.LeftToRight;
        // BuildPanel reads _quick and _panel, so it has to run after both are assigned.
        BuildPanel();

        // The panel is added before the head, so the head draws on top wherever they overlap.
        Children.Add(_panel);
        Children.Add(_head);
        // position the bubble near the right edge, lower-middle - only once laid out
        Loaded += (_, _) => { if (double.IsNaN(GetLeft(_head))) Place(ActualWidth - 110, ActualHeight * 0.42); };
        // Clamps the head again after a window resize. This is skipped until Loaded has placed it.
        SizeChanged += (_, _) => { if (!double.IsNaN(GetLeft(_head))) Place(GetLeft(_head), GetTop(_head)); };
    }

    /// <summary>Show the calculator (expanded) near the bubble.</summary>
    public void Open()
    {
        // Toggles only when hidden, so calling Open while the panel is open leaves it open.
        if (_panel.Visibility != Visibility.Visible) Toggle();
    }

    // --- panel mode & layout ---
    private void Toggle()
    {
        _panel.Visibility = _panel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        // Place returns early while the panel is collapsed, so this call is what positions a panel
        // that has just been shown.
        Place(GetLeft(_head), GetTop(_head));
    }

    private void Place(double x, double y)
    {
        // keep the whole bubble on-canvas even when the host window is narrow
        x = Math.Clamp(x, 8, Math.Max(8, ActualWidth - 80));
        // If the canvas is shorter than 246, the upper bound falls to 66 and the head is pinned at
        // 66.
        y = Math.Clamp(y, 66, Math.Max(66, ActualHeight - 180));
        SetLeft(_head, x);
        SetTop(_head, y);
        if (_panel.Visibility != Visibility.Visible) return;
        // Measuring with unlimited space gives DesiredSize the content height before a layout pass
        // has run. The width is fixed by _panel.Width.
        _panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var pw = _panel.Width;
        var ph = _panel.DesiredSize.Height;
        // Prefers the left side with a 14-pixel gap. For example, x=290 and pw=348 give −72, so
        // the panel goes to 376, which is 72 for the head plus the 14 gap.
        var left = x - pw - 14 >= 8 ? x - pw - 14 : x + 86;
        // The head centre is y+36, so the panel is centred vertically on it and then kept within
        // the canvas.
        var top = Math.Clamp(y - ph / 2 + 36, 66, Math.Max(66, ActualHeight - ph - 110));
        SetLeft(_panel, Math.Clamp(left, 8, Math.Max(8, ActualWidth - pw - 8)));
        SetTop(_panel, top);
    }

    // --- expression calculator with a switchable scientific mode ---
    private void BuildPanel()
    {
        // Place reads this width. Toggling the mode changes it between 348 and 560, which is why
        // the mode handler calls Place again.
        _panel.Width = _sci ? 560 : 348; // the scientific mode needs a wider panel
        var col = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(4, 0, 0, 6) };
        // Hides this whole Canvas, head included. _panel keeps its own visibility.
        var close = new TileButton("\uE711", width: 48) { Click = () => { Visibility = Visibility.Collapsed; Closed?.Invoke(); } };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var mode = new Border
        {
            Height = 44,
            MinWidth = 120,
            Margin = new Thickness(4, 0, 6, 0),
            CornerRadius = new CornerRadius(12),
            Background = Theme.Tile,
            Cursor = Cursors.Hand,
            Padding = new Thickness(14, 0, 14, 0),
            Child = new TextBlock
            {
                Text = _sci ? Loc.T("calcnormal") : Loc.T("calcsci"),
                FontSize = 17,
                Foreground = Theme.Text,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
        mode.MouseLeftButtonUp += (_, e) =>
        {
            _sci = !_sci;
            BuildPanelKeep();
            Place(GetLeft(_head), GetTop(_head));
            e.Handled = true;
        };
        // The mode button is docked right after close, so it sits to the left of close. The title,
        // as the last child, fills the remaining space.
        DockPanel.SetDock(mode, Dock.Right);
        head.Children.Add(mode);
        head.Children.Add(new TextBlock
        {
            Text = Loc.T("calculator"),
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Text,
            VerticalAlignment = VerticalAlignment.Center,
        });
        col.Children.Add(head);

        var disp = new Border
        {
            Background = Theme.Tile,
            CornerRadius = new CornerRadius(14),
            Margin = new Thickness(2, 0, 2, 8),
            Padding = new Thickness(4, 6, 4, 2),
            Child = new StackPanel { Children = { _history, _display } },
        };
        col.Children.Add(disp);

        UniformGrid Grid(int cols)
        {
            var g = new UniformGrid { Columns = cols };
            g.FlowDirection = FlowDirection.LeftToRight; // calculator keypads are never RTL, even in Hebrew/Arabic
            return g;
        }

        // scientific keys above the basic keypad, only in scientific mode
        if (_sci)
        {
            // The 23 keys fill five columns in five rows, with three keys in the last row.
            var sci = Grid(5);
            foreach (var k in new[] { "DEG", "MC", "MR", "M+", "M−", "sin", "cos", "tan", "ln", "log",
                                      "asin", "acos", "atan", "√", "x²", "π", "e", "xʸ", "n!", "1/x",
                                      "(", ")", "Ans" })
                sci.Children.Add(Key(k, k == "DEG" ? (_deg ? "DEG" : "RAD") : null));
            col.Children.Add(sci);
        }

        var grid = Grid(4);
        foreach (var k in new[] {
            "C", "±", "%", "÷",
            "7", "8", "9", "×",
            "4", "5", "6", "−",
            "1", "2", "3", "+",
            "0", ".", "⌫", "="})
            grid.Children.Add(Key(k));
        col.Children.Add(grid);

        // remembered past calculations - tap one to reuse its result
        if (_hist.Count > 0)
        {
            // Flips the list on or off and rebuilds the panel so the rows appear or disappear.
            var tb = new TileButton("", Loc.T("calchistory"), 120, 44) { Click = () => { _showHist = !_showHist; BuildPanelKeep(); Place(GetLeft(_head), GetTop(_head)); } };
            tb.MakeSubtle();
            tb.HorizontalAlignment = HorizontalAlignment.Left;
            col.Children.Add(tb);
            if (_showHist)
                foreach (var h in _hist.AsEnumerable().Reverse().Take(6))
                {
                    var row = new Border { Background = Theme.Tile, CornerRadius = new CornerRadius(10), Margin = new Thickness(2, 2, 2, 0), Padding = new Thickness(10, 6, 10, 6), Cursor = Cursors.Hand };
                    row.Child = new TextBlock { Text = h, FontSize = 16, Foreground = Theme.Text, FlowDirection = FlowDirection.LeftToRight, TextTrimming = TextTrimming.CharacterEllipsis };
                    // Takes the text after the last '=', which is the result: "2+3 = 5" becomes
                    // "5". _justEvaluated is set false, so further keys append to it instead of
                    // replacing it.
                    row.MouseLeftButtonUp += (_, e) => { _expr = h[(h.LastIndexOf('=') + 1)..].Trim(); _justEvaluated = false; _history.Text = " "; ShowExpr(); e.Handled = true; };
                    col.Children.Add(row);
                }
        }

        if (_quick.Count > 0)
        {
            col.Children.Add(new Border { Height = 1, Background = Theme.Outline, Margin = new Thickness(4, 10, 4, 6) });
            var qp = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var (icon, label, act) in _quick)
            {
                // The caller's action becomes the button's click handler directly.
                var b = new TileButton(icon, label, 76, 76) { Click = act };
                b.MakeSubtle();
                qp.Children.Add(b);
            }
            col.Children.Add(qp);
        }
        _panel.Child = col;
    }

    // Rebuilds the panel while keeping the two displayed strings.
    private void BuildPanelKeep()
    {
        var savedHist = _history.Text;
        var savedDisp = _display.Text;
        // detach the shared display text blocks so the rebuilt panel can host them again
        if (_panel.Child is StackPanel col)
            foreach (var row in col.Children.OfType<Border>().ToList())
                if (row.Child is StackPanel rowPanel) rowPanel.Children.Clear();
        // The loop above emptied only the display border's StackPanel, since history rows hold a
        // TextBlock instead. That is what lets BuildPanel reattach the two shared text blocks.
        BuildPanel();
        _history.Text = savedHist;
        _display.Text = savedDisp;
    }

    // shows the expression + a live result preview above it
    private void ShowExpr()
    {
        // An empty expression shows "0".
        _display.Text = _expr.Length == 0 ? "0" : _expr;
        // After "=", _history holds "expr =" and must not be replaced by a preview.
        if (!_justEvaluated)
        {
            // The preview is skipped when the expression already parses as a plain number, such as
            // "−5", which parses once − is replaced. It is also skipped when evaluation fails.
            _history.Text = (_expr.Length > 0 && !double.TryParse(_expr.Replace('−', '-'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _)
                && TryEval(_expr, out var p))
                ? "= " + CalcEngine.Format(p)
                : " ";
        }
    }

    private bool TryEval(string e, out double v)
    {
        // Every exception becomes false, so incomplete input such as "sin(" just blanks the
        // preview while the user is typing.
        try { v = CalcEngine.Evaluate(Tidy(e), _deg); return true; }
        catch { v = 0; return false; }
    }

    private static string Tidy(string e) => e.Replace('−', '-'); // our keypad's minus sign

    // appending onto a finished result: an operator/function continues it, a number starts fresh
    private void Append(string t)
    {
        if (_justEvaluated)
        {
            // After a result, pressing "+" gives "5+" from "5", while pressing "7" replaces the
            // expression with "7".
            var continues = (t.Length == 1 && "+−×÷".Contains(t[0])) || t == "^" || t == "!" || t == "%" || t == "^2";
            if (!continues) _expr = "";
            _justEvaluated = false;
            // Clears the "expr =" line that "=" left behind.
            _history.Text = " ";
        }
        _expr += t;
        ShowExpr();
    }

    private void Press(string k)
    {
        switch (k)
        {
            case "C": _expr = ""; _justEvaluated = false; _history.Text = " "; break;
            case "⌫":
                // After a result, backspace clears everything instead of removing one character of
                // the result.
                if (_justEvaluated) { _expr = ""; _justEvaluated = false; _history.Text = " "; }
                else if (_expr.Length > 0)
                {
                    // "asin(" is checked before "sin(" because "asin(" also ends with "sin(".
                    // Checking the shorter token first would cut four characters and leave a stray
                    // "a".
                    int cut = 1; // remove a whole function token if that's what's before the cursor
                    foreach (var f in new[] { "asin(", "acos(", "atan(", "sqrt(", "sin(", "cos(", "tan(", "ln(", "log(", "Ans" })
                        if (_expr.EndsWith(f)) { cut = f.Length; break; }
                    _expr = _expr[..^cut];
                }
                break;
            case "=":
                if (_expr.Length == 0) return;
                try
                {
                    double v = CalcEngine.Evaluate(Tidy(_expr), _deg);
                    var res = CalcEngine.Format(v);
                    // Stored before the cap is enforced, so a 31st entry pushes the oldest one
                    // out.
                    _hist.Add(_expr + " = " + res);
                    if (_hist.Count > 30) _hist.RemoveAt(0);
                    _history.Text = _expr + " =";
                    // M+ and M− fall back on this value when the expression is empty or fails to
                    // evaluate.
                    CalcEngine.LastAnswer = v;
                    // The formatted result becomes the new expression, so operators pressed next
                    // build on it.
                    _expr = res;
                    _justEvaluated = true;
                    _display.Text = res;
                    // The history button is added only when the list is non-empty, so the panel is
                    // rebuilt the first time an entry appears, and on every entry while the list is
                    // open so its rows show the newest.
                    if (_hist.Count == 1 || _showHist) BuildPanelKeep();
                }
                catch (CalcException ex) { _history.Text = _expr; _display.Text = ex.Message; _expr = ""; _justEvaluated = false; }
                // Returning here skips the final ShowExpr, which would replace the "expr =" line
                // or the error text.
                return;
            case "±": // toggles a leading minus sign on the expression
                // Acts on the leading term only: "12+3" becomes "−12+3", and pressing again gives
                // "12+3".
                if (_expr.Length == 0) _expr = "−";
                else if (_expr[0] == '-' || _expr[0] == '−') _expr = _expr[1..];
                else _expr = "−" + _expr;
                _justEvaluated = false;
                ShowExpr();
                break;
            // Rebuilding flips the key label between DEG and RAD. The early return skips ShowExpr.
            case "DEG": _deg = !_deg; BuildPanelKeep(); return;
            // Memory feedback is written to the _history line.
            case "MC": _mem = 0; _history.Text = "M = 0"; return;
            // The memory value is inserted as text through Append, so it follows the same
            // continue-or-restart rule as typed digits.
            case "MR": Append(CalcEngine.Format(_mem)); break;
            case "M+": case "M−":
                // Uses the value of the current expression when it evaluates, and
                // CalcEngine.LastAnswer otherwise.
                double val = _expr.Length > 0 && TryEval(_expr, out var mv) ? mv : CalcEngine.LastAnswer;
                _mem += k == "M+" ? val : -val;
                _history.Text = "M = " + CalcEngine.Format(_mem);
                return;
            case "1/x":
                // Wraps the whole expression: "2+3" becomes "1÷(2+3)". An empty expression is
                // ignored.
                if (_expr.Length > 0) { _expr = "1÷(" + _expr + ")"; _justEvaluated = false; ShowExpr(); }
                return;
            case "x²": Append("^2"); break;
            case "xʸ": Append("^"); break;
            case "n!": Append("!"); break;
            case "√": Append("sqrt("); break;
            // Function keys append a name plus "(", the same tokens that backspace removes whole.
            case "sin": case "cos": case "tan": case "log": case "ln":
            case "asin": case "acos": case "atan":
                Append(k + "("); break;
            // Digits, the point, operators, %, parentheses, π, e and Ans are appended exactly as
            // labelled.
            default: Append(k); break;
        }
        ShowExpr();
    }

    private UIElement Key(string k, string? shown = null)
    {
        // Operator keys get AccentSoft and "=" gets Accent. Keys with longer labels or C, ±, %, ⌫
        // and parentheses are drawn in SubText.
        bool op = k.Length == 1 && "÷×−+=".Contains(k);
        bool dim = k.Length > 1 || "C±%⌫()".Contains(k);
        var b = new Border
        {
            Height = 58,
            Margin = new Thickness(3),
            CornerRadius = new CornerRadius(14),
            Cursor = Cursors.Hand,
            Background = k == "=" ? Theme.Accent : op ? Theme.AccentSoft : Theme.Tile,
            Child = new TextBlock
            {
                Text = shown ?? k,
                FontSize = (shown ?? k).Length > 2 ? 19 : 24,
                Foreground = k == "=" ? Brushes.White : dim ? Theme.SubText : Theme.Text,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // tap feedback: sink on press, pop back on release
        b.MouseLeftButtonDown += (_, e) => { b.Opacity = 0.6; e.Handled = true; };
        // Press runs on release over this key. Marking the event handled keeps the panel and
        // canvas from reacting.
        b.MouseLeftButtonUp += (_, e) => { b.Opacity = 1; Press(k); e.Handled = true; };
        // Restores opacity when a press slides off the key. No release arrives here in that case,
        // so Press is not called.
        b.MouseLeave += (_, _) => b.Opacity = 1;
        return b;
    }
}
