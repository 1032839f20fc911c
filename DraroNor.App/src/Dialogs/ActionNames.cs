/*
 * Maps a board action to the label shown for it. Most actions look up a fixed key through Loc.T,
 * None shows a plain dash, and the QR share action adds " (QR)" to the shared "share" label. Any
 * action not listed falls back to its enum name, so a new action still gets a readable label
 * before it has a lookup key.
 */
using DraroNor.Core;

namespace DraroNor.App.Dialogs;

/// <summary>
/// Localised names of board actions - shown when assigning them to the board's buttons and in the help.
/// </summary>
public static class ActionNames
{
    /// <summary>
    /// Nothing is cached: Loc.T is called again on every call, so each caller gets a fresh lookup.
    /// </summary>
    public static string Name(BoardAction a) => a switch
    {
        BoardAction.None => "—",
        BoardAction.Clear => Loc.T("clean"),
        BoardAction.Preview => Loc.T("preview"),
        BoardAction.Slot1 => Loc.T("pen1"),
        BoardAction.Slot2 => Loc.T("pen2"),
        BoardAction.Slot3 => Loc.T("pen3"),
        BoardAction.PrevPage => Loc.T("prev"),
        BoardAction.NextPage => Loc.T("next"),
        BoardAction.NewPage => Loc.T("newpage"),
        BoardAction.Vote => Loc.T("vote"),
        BoardAction.Qr => Loc.T("share") + " (QR)",
        BoardAction.Desktop => Loc.T("desktop"),
        BoardAction.Menu => Loc.T("menu"),
        BoardAction.Undo => Loc.T("undo"),
        BoardAction.Redo => Loc.T("redo"),
        BoardAction.Eraser => Loc.T("eraser"),
        BoardAction.Highlighter => Loc.T("highlighter"),
        BoardAction.Laser => Loc.T("laser"),
        BoardAction.ToggleSidebar => Loc.T("sidebar"),
        BoardAction.SwapBoards => Loc.T("switch"),
        BoardAction.WidthUp => Loc.T("widthplus"),
        BoardAction.WidthDown => Loc.T("widthminus"),
        BoardAction.Save => Loc.T("save"),
        BoardAction.Export => Loc.T("export"),
        _ => a.ToString()
    };
}
