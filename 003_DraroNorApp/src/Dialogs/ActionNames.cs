using DraroNor.Core;

namespace DraroNor.App.Dialogs;

/// <summary>
/// Localised names of mouse/keyboard actions - shown when assigning them to gestures and hotkeys.
/// </summary>
public static class ActionNames
{
    public static string Name(BoardAction a) => a switch
    {
        BoardAction.None => "—",
        BoardAction.Clean => Loc.T("clean"),
        BoardAction.Preview => Loc.T("preview"),
        BoardAction.Color1 => Loc.T("pen1"),
        BoardAction.Color2 => Loc.T("pen2"),
        BoardAction.Color3 => Loc.T("pen3"),
        BoardAction.BoardPrev => Loc.T("prev"),
        BoardAction.BoardNext => Loc.T("next"),
        BoardAction.NewPage => Loc.T("newpage"),
        BoardAction.Vote => Loc.T("vote"),
        BoardAction.ShareQr => Loc.T("share") + " (QR)",
        BoardAction.Desktop => Loc.T("desktop"),
        BoardAction.Menu => Loc.T("menu"),
        BoardAction.Undo => Loc.T("undo"),
        BoardAction.Redo => Loc.T("redo"),
        BoardAction.Eraser => Loc.T("eraser"),
        BoardAction.Highlighter => Loc.T("highlighter"),
        BoardAction.LaserPtr => Loc.T("laser"),
        BoardAction.Sidebar => Loc.T("sidebar"),
        BoardAction.Switch => Loc.T("switch"),
        BoardAction.WidthDelta => Loc.T(""),
        BoardAction.WidthMinus => Loc.T("widthminus"),
        BoardAction.Save => Loc.T("save"),
        BoardAction.ExportPdf => Loc.T("export"),
        _ => a.ToString()
    };
}
