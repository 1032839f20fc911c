/*
 * Builds the pen palette and the tools sheet. BuildPalette fills the body kept in _palette.Tag
 * with colour swatches, widths, tool buttons, recognition modes and shape tools for the active
 * slot. Each choice changes Svc.Settings or the controller, saves and calls Notify; Refresh then
 * rebuilds the open palette so the active states follow. The mode, maths-pen and shape handlers
 * switch the smart pen off or clear the shape tool so these recognitions do not run together.
 * BuildMore and AddExtraTools fill the tools sheet through the Section and Big helpers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraroNor.App.Controls;
using DraroNor.App.Dialogs;
using DraroNor.App.Tools;
using DraroNor.Core;
using DraroNor.Core.Model;
using static DraroNor.Core.Loc;

namespace DraroNor.App;

partial class MainWindow
{
    private void BuildPalette()
    {
        var sp = (StackPanel)_palette.Tag!;
        sp.Children.Clear();
        // The active slot's settings; the width taps below change this object directly.
        var sl = _c.Slot;
        sp.Children.Add(new TextBlock { Text = T("pen" + (_c.ActiveSlot + 1)), FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, Margin = new Thickness(10, 6, 10, 6) });

        var row = new WrapPanel { Margin = new Thickness(4, 0, 4, 0) };
        // A swatch is marked selected by an exact match of the colour string.
        foreach (var col in ColorPickerWindow.Presets)
            row.Children.Add(Swatch(col, sl.Color == col, () => _c.SetActiveColor(col)));
        sp.Children.Add(row);

        if (Svc.Settings.RecentColors.Count > 0)
        {
            sp.Children.Add(new TextBlock { Text = T("recent"), FontSize = 14, Foreground = Theme.SubText, Margin = new Thickness(10, 8, 10, 2) });
            var recent = new WrapPanel { Margin = new Thickness(4, 0, 4, 0) };
            // At most eight recent colours are shown, in stored order.
            foreach (var col in Svc.Settings.RecentColors.Take(8))
                recent.Children.Add(Swatch(col, sl.Color == col, () => _c.SetActiveColor(col)));
            sp.Children.Add(recent);
        }

        var tw = new WrapPanel { Margin = new Thickness(4, 8, 4, 2) };
        foreach (var w in new double[] { 2, 4, 8, 16 })
        {
            // A width within 0.5 of a preset counts as that preset; for example, 4.3 selects 4.
            var active = Math.Abs(sl.Width - w) < .5;
            // The preview bar's height is 80 % of the width, with a minimum of 2.
            var dot = new Border
            {
                Height = Math.Max(2, w * .8), Width = 40, CornerRadius = new CornerRadius(w),
                Background = active ? Brushes.White : Theme.Text,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
            };
            var b = new Border
            {
                Width = 78, Height = 60, Margin = new Thickness(3), CornerRadius = new CornerRadius(12),
                Background = active ? Theme.Accent : Theme.Tile, Child = dot, Cursor = Cursors.Hand
            };
            // The width is written into the slot object and saved with the settings.
            b.MouseLeftButtonUp += (_, _) => { sl.Width = w; Svc.Settings.Save(); _c.Notify(); };
            tw.Children.Add(b);
        }
        sp.Children.Add(tw);

        var more = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var colour = new TileButton("\uE790", T("color").TrimEnd('…'), 120, 64) { Click = PickColor };
        colour.MakeSubtle();
        more.Children.Add(colour);
        var highlighter = new TileButton("\uE7E6", T("highlighter"), 120, 64) { Click = () => _c.Execute(BoardAction.Highlighter) };
        highlighter.MakeSubtle();
        highlighter.Active = _c.ToolOverride == ToolKind.Highlighter;
        more.Children.Add(highlighter);
        var laser = new TileButton("\uE81D", T("laser"), 120, 64) { Click = () => _c.Execute(BoardAction.Laser) };
        laser.MakeSubtle();
        laser.Active = _c.ToolOverride == ToolKind.Laser;
        more.Children.Add(laser);
        sp.Children.Add(more);

        sp.Children.Add(new TextBlock { Text = T("smartpen"), FontSize = 14, Foreground = Theme.SubText, Margin = new Thickness(10, 10, 10, 2) });

        // --- Modes ---------------------------------------------------------------------------------
        // Off / text / maths / shapes: picking one switches the others off — one thing is recognised
        // at a time.
        var modes = new WrapPanel { Margin = new Thickness(0, 0, 0, 0) };

        void Mode(string glyph, string label, bool on, Action pick)
        {
            // Labels longer than 12 characters get a wider tile.
            var b = new TileButton(glyph, label, label.Length > 12 ? 160 : 100, 72) { Click = pick };
            b.MakeSubtle();
            b.Active = on;
            modes.Children.Add(b);
        }
        // Applies one recognition mode: the language is kept when null, any shape tool is cleared,
        // and turning the smart pen on reselects the slot and starts recording.
        void Set(bool smart, string? lang, bool shapes)
        {
            Svc.Settings.SmartPen = smart;
            if (lang != null) Svc.Settings.SmartLang = lang;
            Svc.Settings.AutoShapes = shapes;
            _c.ShapeTool = null;          // a shape button fights the fit, so it steps aside
            if (smart) { _c.SelectSlot(_c.ActiveSlot); _c.Recording = true; }
            Svc.Settings.Save(); _c.Notify();
        }

        var smartOn = Svc.Settings.SmartPen;
        // Text mode means the smart pen reads one of the three script languages; math or sym
        // counts as the symbol mode.
        var textMode = smartOn && Svc.Settings.SmartLang is "ar" or "en" or "fr";
        Mode("\uE711", T("modeoff"), !smartOn && !Svc.Settings.AutoShapes, () => Set(false, null, false));
        Mode("\uE8D2", T("modetext"), textMode, () =>
        {
            // Text keeps the chosen script language; otherwise it follows the interface language
            // (Arabic or French), else English.
            var l = Svc.Settings.SmartLang is "ar" or "en" or "fr" ? Svc.Settings.SmartLang
                  : Lang is "ar" or "fr" ? Lang : "en";
            // For example, a smart language of math with a French interface picks fr.
            Set(true, l, false);
        });
        Mode("\uE8EF", "123 + − × = @ #", smartOn && Svc.Settings.SmartLang is "math" or "sym", () => Set(true, "math", false));
        // Toggles auto shapes; the smart pen goes off either way.
        Mode("\uF158", T("autoshapes"), Svc.Settings.AutoShapes, () => Set(false, null, !Svc.Settings.AutoShapes));
        sp.Children.Add(modes);

        // A second row under the modes: the maths pen and the degrees switch.
        var two = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        var math = new TileButton("", "\U0001f9ee  " + T("mathpen"), 160, 64) { Click = () =>
        {
            // With the smart pen on, a tap always turns the maths pen on; otherwise the tap
            // toggles it.
            Svc.Settings.MathPen = !Svc.Settings.MathPen || Svc.Settings.SmartPen;
            if (Svc.Settings.MathPen)
            {
                // One recognition at a time — the smart pen and the maths pen would fight.
                Svc.Settings.SmartPen = false;
                Toast(T("mathpenhint"));
            }
            else _math?.Hide();
            Svc.Settings.Save(); _c.Notify();
        } };
        // The tile counts as active only while the smart pen is off, matching the rule above.
        math.MakeSubtle(); math.Active = Svc.Settings.MathPen && !Svc.Settings.SmartPen; two.Children.Add(math);
        var deg = new TileButton("", T("mathdeg"), 160, 64) { Click = () =>
        {
            Svc.Settings.MathDegrees = !Svc.Settings.MathDegrees;
            Svc.Settings.Save(); _c.Notify();
        } };
        deg.MakeSubtle(); deg.Active = Svc.Settings.MathDegrees; two.Children.Add(deg);
        sp.Children.Add(two);

        // Language, size and wait only matter while the Smart Pen reads text.
        if (textMode)
        {
            // Language tiles change only the smart language, leaving the mode on text.
            var lang = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (var (code, name) in new[] { ("ar", "العربية"), ("en", "English"), ("fr", "Français") })
            {
                var b = new TileButton("", name, 110, 60) { Click = () =>
                {
                    Svc.Settings.SmartLang = code; Svc.Settings.Save(); _c.Notify();
                } };
                b.MakeSubtle();
                b.Active = Svc.Settings.SmartLang == code;
                lang.Children.Add(b);
            }
            sp.Children.Add(lang);

            // Size 0 is the automatic choice; the other values are fixed sizes.
            Choice(T("smartsize"), new[] { (0.0, T("sizeauto")), (40.0, "S"), (60.0, "M"), (85.0, "L"), (120.0, "XL") }, Svc.Settings.SmartSize, v => Svc.Settings.SmartSize = v);
            Choice(T("smartwait"), new[] { (0, T("waitshort")), (1, T("waitnormal")), (2, T("waitlong")) }, Svc.Settings.SmartWait, v => Svc.Settings.SmartWait = v);
        }

        // Shapes the teacher picks, instead of the pen always drawing a freehand line.
        sp.Children.Add(new TextBlock { Text = T("shapesgrp"), FontSize = 14, Foreground = Theme.SubText, Margin = new Thickness(10, 10, 10, 2) });
        var srow = new WrapPanel();
        // Each gallery entry pairs a shape id with the glyph drawn on its tile.
        foreach (var (id, glyph) in ShapeGallery.All)
        {
            var sel = _c.ShapeTool == id;
            var b = new Border
            {
                Width = 62, Height = 58, Margin = new Thickness(3), CornerRadius = new CornerRadius(12),
                Background = sel ? Theme.Accent : Theme.Tile, Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe UI Symbol"), FontSize = 28,
                    Foreground = sel ? Brushes.White : Theme.Text,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            b.MouseLeftButtonUp += (_, _) =>
            {
                // Tapping the selected shape clears it; tapping another shape selects that one.
                _c.ShapeTool = _c.ShapeTool == id ? null : id;
                if (_c.ShapeTool != null)
                {
                    // A shape tool switches the smart pen and auto-shapes off.
                    Svc.Settings.SmartPen = false;
                    Svc.Settings.AutoShapes = false;
                    _c.Recording = true;
                    Toast(T("shapehint"));
                }
                Svc.Settings.Save(); _c.Notify();
            };
            srow.Children.Add(b);
        }
        sp.Children.Add(srow);

        // Adds a titled row of option tiles. The tile equal to the current value is active, and
        // picking one saves and notifies.
        void Choice<TValue>(string title, (TValue value, string label)[] options, TValue now, Action<TValue> pick)
        {
            sp.Children.Add(new TextBlock { Text = title, FontSize = 13, Foreground = Theme.SubText, Margin = new Thickness(10, 8, 10, 0) });
            var r = new WrapPanel();
            foreach (var (v, label) in options)
            {
                var b = new TileButton("", label, 80, 50) { Click = () => { pick(v); Svc.Settings.Save(); _c.Notify(); } };
                b.MakeSubtle();
                b.Active = EqualityComparer<TValue>.Default.Equals(v, now);
                r.Children.Add(b);
            }
            sp.Children.Add(r);
        }
    }

    private static FrameworkElement Swatch(string argb, bool selected, Action click)
    {
        // The whole cell is one target — the circle alone was hard to land on with a finger.
        var dot = new Border
        {
            Width = 40, Height = 40,
            CornerRadius = new CornerRadius(20),
            Background = Theme.BrushOf(argb),
            BorderBrush = selected ? Theme.Focus : Theme.Frozen(85, 128, 128, 128),
            BorderThickness = new Thickness(selected ? 4 : 1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        var cell = new Border
        {
            Width = 56, Height = 56,
            Background = Brushes.Transparent,
            Child = dot,
            Cursor = Cursors.Hand
        };
        cell.MouseLeftButtonUp += (_, _) => click();
        return cell;
    }

    /// <summary>
    /// Adds a heading and an empty row to the tools sheet and returns the row for the caller to
    /// fill.
    /// </summary>
    private WrapPanel Section(string title)
    {
        _moreBody.Children.Add(new TextBlock { Text = title, FontSize = 15, Foreground = Theme.SubText, Margin = new Thickness(8, 14, 8, 4) });
        var p = new WrapPanel();
        _moreBody.Children.Add(p);
        return p;
    }

    /// <summary>
    /// The standard large, subtle tile used in the tools sheet.
    /// </summary>
    private static TileButton Big(string glyph, string label, Action a)
    {
        var b = new TileButton(glyph, label, 108, 96) { Click = a };
        b.MakeSubtle();
        return b;
    }

    private void BuildMore()
    {
        // Cleared first, because the sheet is rebuilt on every opening and after each shape
        // toggle.
        _moreBody.Children.Clear();

        var tools = Section(T("tools"));
        tools.Children.Add(Big("\uE7E6", T("highlighter"), () => { CloseAll(); _c.Execute(BoardAction.Highlighter); }));
        tools.Children.Add(Big("\uE81D", T("laser"), () => { CloseAll(); _c.Execute(BoardAction.Laser); }));
        tools.Children.Add(Big("\uEB9F", T("insert").TrimEnd('…'), () => { CloseAll(); InsertImage(); }));
        tools.Children.Add(Big("\uE91B", T("bgdlg"), () => { CloseAll(); BackgroundDialog.Show(this, _c); }));

        var page = Section(T("page"));
        // Page moves leave the sheet open.
        page.Children.Add(Big("\uE72B", T("prev"), () => _c.Execute(BoardAction.PrevPage)));
        page.Children.Add(Big("\uE72A", T("next"), () => _c.Execute(BoardAction.NextPage)));
        // Clearing the page offers undo through the toast.
        page.Children.Add(Big("\uE74D", T("clean"), () => { _c.Execute(BoardAction.Clear); Toast(T("clean"), T("undo"), () => _c.Execute(BoardAction.Undo)); }));
        page.Children.Add(Big("\uE74E", T("save"), () => { CloseAll(); DoSave(false); }));
        page.Children.Add(Big("\uE896", T("export"), () => { CloseAll(); Exporter.Show(this, _c); }));

        AddExtraTools();
    }

    private void AddExtraTools()
    {
        var add = Section(T("insertgrp"));
        add.Children.Add(Big("\uE8D2", T("text"), () => { CloseAll(); _c.Execute(BoardAction.TextTool); Toast(T("text") + " — tap the board"); }));
        add.Children.Add(Big("\uE70B", T("sticky"), () => { CloseAll(); _c.Execute(BoardAction.StickyTool); Toast(T("sticky") + " — tap the board"); }));
        add.Children.Add(Big("\uE722", T("screenshot"), () => { CloseAll(); DoScreenshot(); }));
        add.Children.Add(Big("\uE8A5", T("importdoc"), () => { CloseAll(); DoImportDocument(); }));
        add.Children.Add(Big("\uE80A", T("periodic"), () => { CloseAll(); AddImage(PeriodicTable.RenderPng(), "png"); }));

        var instruments = Section(T("insert"));
        void instr(string glyph, string label, InstrumentKind k) =>
            instruments.Children.Add(Big(glyph, label, () => { CloseAll(); _layer.Toggle(k); }));
        instr("\uE7B8", T("ruler"), InstrumentKind.Ruler);
        instr("\uE7C6", T("protractor"), InstrumentKind.Protractor);
        instr("\uE7BA", T("setsquare"), InstrumentKind.SetSquare);
        instr("\uE81E", T("compass"), InstrumentKind.Compass);

        var classroom = Section(T("classgrp"));
        classroom.Children.Add(Big("\uE716", T("attendance"), () => { CloseAll(); DoAttendance(); }));
        classroom.Children.Add(Big("\uE916", T("timer"), () =>
        {
            CloseAll();
            var t = new TimerWidget(_layer);
            _layer.Children.Add(t);
            Canvas.SetLeft(t, _layer.ActualWidth / 2 - 220);
            Canvas.SetTop(t, 120);
        }));
        classroom.Children.Add(Big("\uE716", T("picker"), () => { CloseAll(); StudentPicker.Show(this); }));
        classroom.Children.Add(Big("\uE706", T("spotlight"), () =>
        {
            CloseAll();
            if (!_layer.Children.OfType<SpotlightWidget>().Any()) _layer.Children.Add(new SpotlightWidget(_layer));
        }));
        classroom.Children.Add(Big("\uE74B", T("curtain"), () =>
        {
            CloseAll();
            if (!_layer.Children.OfType<CurtainWidget>().Any()) _layer.Children.Add(new CurtainWidget(_layer));
        }));
        // Shows or hides the quick bubble; the tile shows its current state.
        var calculator = Big("\uE8EF", T("calculator"), () => { CloseAll(); ShowBubble(!Svc.Settings.Bubble); });
        calculator.Active = Svc.Settings.Bubble;
        classroom.Children.Add(calculator);
        var assistantBtn = Big("\uE8BD", T("assistant"), () => { CloseAll(); ShowAssistant(!Svc.Settings.Assistant); });
        assistantBtn.Active = Svc.Settings.Assistant;
        classroom.Children.Add(assistantBtn);

        Section(T("aigrp")).Children.Add(Big("\uE8D3", T("handwriting"), () => { CloseAll(); HandwritingDialog.Show(this, _c); }));

        var shapeGrp = Section(T("shapesgrp"));
        // The shape toggles rebuild the sheet so their active state updates at once.
        var snap = Big("\uE7C9", T("snaphold"), () => { Svc.Settings.SnapOnHold = !Svc.Settings.SnapOnHold; Svc.Settings.Save(); BuildMore(); });
        snap.Active = Svc.Settings.SnapOnHold;
        // Turning auto shapes on turns the smart pen off.
        var auto = Big("\uE80F", T("autoshapes"), () => { Svc.Settings.AutoShapes = !Svc.Settings.AutoShapes; if (Svc.Settings.AutoShapes) Svc.Settings.SmartPen = false; Svc.Settings.Save(); BuildMore(); });
        auto.Active = Svc.Settings.AutoShapes;
        shapeGrp.Children.Add(snap);
        shapeGrp.Children.Add(auto);
    }
}
