/*
 * Shows a modal editor for a text object. On OK it returns a copy with the edited text, the
 * rounded font size, and the chosen colour: written to Fill for sticky notes, otherwise to Color.
 * Closing or cancelling returns null, and the original object is never changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DraroNor.Core;
using DraroNor.Core.Model;
using static DraroNor.App.Dialogs.Dlg;

namespace DraroNor.App.Dialogs;

/// <summary>
/// Text editor: multi-line box, a font-size slider and a colour palette.
/// Sticky notes edit their fill, texts edit their colour.
/// </summary>
public static class TextDialog
{
    public static TextObj? Edit(Window owner, TextObj t)
    {
        var win = Make(Loc.T(t.Sticky ? "sticky" : "text"), 620, 560, owner);
        TextObj? result = null;

        var panel = new StackPanel { Margin = new Thickness(26, 4, 26, 22) };
        TextBox tb = new() { Text = t.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 200, MaxHeight = 220, FontSize = 24, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(12) };
        // Right-to-left when the text holds Arabic-block characters, or when it is
        // empty and the UI language is right-to-left.
        void syncDir()
        {
            // Any character in U+0600–U+06FF switches the whole box to right-to-left.
            tb.FlowDirection = (tb.Text.Any(c => c >= 0x0600 && c <= 0x06FF) ||
                                (tb.Text.Length == 0 && Loc.IsRtl))
                ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }
        // Called once directly so the initial text sets the direction before any typing.
        tb.TextChanged += (_, _) => syncDir(); syncDir();
        panel.Children.Add(tb);

        // font size with its own slider + value
        panel.Children.Add(Lbl(Loc.T("size") + ": " + (int)t.FontSize, true));
        // The slider keeps its value within 14–120, so a stored size outside that range comes back
        // clamped on OK.
        var size = new Slider { Minimum = 14, Maximum = 120, Value = t.FontSize, Height = 34 };
        // Takes the label just added, the last child, so the slider can rewrite its number.
        var sizeLbl = (TextBlock)panel.Children[panel.Children.Count - 1];
        size.ValueChanged += (_, _) => sizeLbl.Text = Loc.T("size") + ": " + (int)size.Value;
        panel.Children.Add(size);

        var color = t.Sticky ? t.Fill : t.Color;
        var sw = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Sticky notes get a fixed six-colour palette; texts use the first eight presets.
        string[] cols = t.Sticky
            ? new[] { "#FFFFE680", "#FFFFB3C1", "#FFB5EAD7", "#FFBFE3FF",
                      "#FFE0C3FC", "#FFFFFFFF" }
            : ColorPickerWindow.Presets.Take(8).ToArray();
        // Rebuilds all swatches so the selection mark follows the clicked colour. Matching is by
        // exact string, so a colour outside the palette shows no selection but is kept unless a
        // swatch is clicked.
        void rebuild()
        {
            sw.Children.Clear();
            foreach (var cc in cols)
                sw.Children.Add(Swatch(cc, 40, () => { color = cc; rebuild(); }, color == cc));
        }
        rebuild();
        panel.Children.Add(sw);

        var btns = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        btns.Children.Add(Btn(Loc.T("cancel"), () => win.Close(), 110));
        btns.Children.Add(Primary(Loc.T("ok"), () =>
        {
            // Trailing spaces and newlines are trimmed, and the size is rounded to a whole number.
            var edited = t with { Text = tb.Text.TrimEnd(), FontSize = Math.Round(size.Value) };
            // Only one of Fill or Color is replaced; the other keeps its original value.
            result = t.Sticky ? edited with { Fill = color } : edited with { Color = color };
            win.Close();
        }, 130));
        panel.Children.Add(btns);

        win.Content = panel;
        // Focus goes to the box with the caret at the end, ready to continue typing.
        win.Loaded += (_, _) => { tb.Focus(); tb.CaretIndex = tb.Text.Length; };
        win.ShowDialog();
        return result;
    }
}
