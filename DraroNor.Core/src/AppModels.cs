namespace DraroNor.Core;

// Modèles transverses de l'application.

// Action postée par une page vers l'activité.
public enum BoardAction
{
    None,
    Clear,
    Preview,
    Slot1,
    Slot2,
    Slot3,
    PrevPage,
    NextPage,
    NewPage,
    Vote,
    Qr,
    Desktop,
    Menu,
    // Edition & outils
    Undo, Redo, Eraser, Highlighter, Laser, Select, TextTool, StickyTool,
    ToggleSidebar, SwapBoards, WidthUp, WidthDown, Save, Export
}

/// <summary>
/// Selects which server the application talks to.
/// </summary>
public enum ServerMode { Local, Online, Custom }
