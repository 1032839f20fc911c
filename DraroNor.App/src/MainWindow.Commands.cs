/*
 * Turns a validated assistant command into a window action: it switches a setting, opens a tool or
 * widget, or forwards a board action to the controller. It returns a short localized confirmation,
 * or an empty string when nothing was done. Unknown input is rejected by
 * AssistantCommands.Validate before the switch. The write and vote commands depend on the caller's
 * writeOnBoard callback. BoardPng renders the active page to PNG for the vote dialog's snapshot.
 */
using System.Windows;
using System.Windows.Controls;
using DraroNor.App.Dialogs;
using DraroNor.App.Rendering;
using DraroNor.App.Server;
using DraroNor.App.Tools;
using DraroNor.Core;
using DraroNor.Core.Ai;

namespace DraroNor.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Renders the active page at 1080 pixels high, with the width taken from the page aspect (16:9
    /// gives 1920). If rendering throws, it logs and returns null, so the vote dialog gets no
    /// picture instead of an exception.
    /// </summary>
    private byte[]? BoardPng()
    {
        try
        {
            var h = 1080;
            var w = (int)Math.Round(h * Svc.Settings.PageAspect);
            return PageRenderer.ToPng(PageRenderer.Render(_c.Note, _c.ActivePage, w, h));
        }
        catch (Exception ex) { Svc.Log("vote board: " + ex.GetType().Name); return null; }
    }

    /// <summary>Runs an assistant/tool command. <paramref name="writeOnBoard"/> writes a line of
    /// text on the page and returns whether it did.</summary>
    public string RunCommand(BoardCommand c, Func<string, bool> writeOnBoard)
    {
        // A null from validation means the command is not accepted; the empty reply tells the
        // caller that nothing was done.
        var a = AssistantCommands.Validate(c);
        if (a == null)
        {
            return "";
        }
        switch (a.Do)
        {
            case "smartpen_on":
                Svc.Settings.SmartPen = true;
                // Smart pen and auto shapes are kept mutually exclusive, as the palette modes also
                // do.
                Svc.Settings.AutoShapes = false;
                if (a.Lang != null)
                {
                    Svc.Settings.SmartLang = a.Lang;
                }
                // Reselecting the current slot and switching recording on makes the next stroke go
                // to the smart pen.
                _c.SelectSlot(_c.ActiveSlot);
                _c.Recording = true;
                Svc.Settings.Save();
                _c.Notify();
                return Loc.T("smartpen") + " ✓ " + Svc.Settings.SmartLang.ToUpperInvariant();
            case "smartpen_off":
                Svc.Settings.SmartPen = false;
                Svc.Settings.Save();
                _c.Notify();
                return Loc.T("smartpen") + " ✕";
            case "calculator":
                ShowBubble(true);
                _bubble?.Open();
                return Loc.T("calculator") + " ✓";
            case "ruler":
                return ShowInstrument(InstrumentKind.Ruler, "ruler");
            case "protractor":
                return ShowInstrument(InstrumentKind.Protractor, "protractor");
            case "setsquare":
                return ShowInstrument(InstrumentKind.SetSquare, "setsquare");
            case "compass":
                return ShowInstrument(InstrumentKind.Compass, "compass");
            case "timer":
                {
                    var t = new TimerWidget(_layer);
                    _layer.Children.Add(t);
                    Canvas.SetLeft(t, _layer.ActualWidth / 2 - 220);
                    Canvas.SetTop(t, 120);
                    return Loc.T("timer") + " ✓";
                }
            case "picker":
                StudentPicker.Show(this);
                return Loc.T("picker") + " ✓";
            case "spotlight":
                if (!_layer.Children.OfType<SpotlightWidget>().Any())
                {
                    _layer.Children.Add(new SpotlightWidget(_layer));
                }
                return Loc.T("spotlight") + " ✓";
            case "curtain":
                if (!_layer.Children.OfType<CurtainWidget>().Any())
                {
                    _layer.Children.Add(new CurtainWidget(_layer));
                }
                return Loc.T("curtain") + " ✓";
            case "periodic":
                AddImage(PeriodicTable.RenderPng(), "png");
                return Loc.T("periodic") + " ✓";
            case "new_page":
                _c.Execute(BoardAction.NewPage);
                // The reply carries the new page label, so the user learns which page is now
                // shown.
                return Loc.T("newpage") + " ✓ " + _c.PageLabel(_c.ActiveBoard);
            case "next_page":
                _c.Execute(BoardAction.NextPage);
                return Loc.T("next") + " ✓ " + _c.PageLabel(_c.ActiveBoard);
            case "prev_page":
                _c.Execute(BoardAction.PrevPage);
                return Loc.T("prev") + " ✓ " + _c.PageLabel(_c.ActiveBoard);
            case "pen":
                _c.Execute(BoardAction.Slot1);
                return Loc.T("pen1") + " ✓";
            case "eraser":
                _c.Execute(BoardAction.Eraser);
                return Loc.T("eraser") + " ✓";
            case "highlighter":
                _c.Execute(BoardAction.Highlighter);
                return Loc.T("highlighter") + " ✓";
            case "laser":
                _c.Execute(BoardAction.Laser);
                return Loc.T("laser") + " ✓";
            case "select":
                _c.Execute(BoardAction.Select);
                return Loc.T("select") + " ✓";
            case "write":
                // Success is reported only when the callback actually placed the text.
                return writeOnBoard(a.Text) ? Loc.T("inserted") : "";
            case "vote":
                // The vote question is written on the page first; if that fails, the vote dialog
                // is not opened.
                if (!writeOnBoard(AssistantCommands.VoteText(a)))
                {
                    return Loc.T("votecancelled");
                }
                // The dialog is deferred to the dispatcher so RunCommand returns its confirmation
                // before the modal dialog blocks. Options are passed only when there are at least
                // two; otherwise null is passed.
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        VoteDialog.Show(this, a.Text, a.Options is { } o && o.Length >= 2 ? o : null, a.Multiple);
                    }
                    catch (Exception ex)
                    {
                        Svc.Log("vote: " + ex.GetType().Name);
                        Dlg.Info(this, ex.Message);
                    }
                });
                return Loc.T("vote") + " ✓";
            default:
                return "";
        }
    }

    private string ShowInstrument(InstrumentKind k, string label)
    {
        // Toggle runs only when no instrument of this kind is on the layer, so repeating the
        // command leaves a shown instrument in place.
        if (!_layer.Children.OfType<Instrument>().Any(i => i.Kind == k))
        {
            _layer.Toggle(k);
        }
        return Loc.T(label) + " ✓";
    }
}
