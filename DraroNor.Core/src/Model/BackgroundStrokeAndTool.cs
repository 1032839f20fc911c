/*
 * Board background kinds, tool kinds, and the read-only stroke view that rendering draws from.
 */
namespace DraroNor.Core.Model;

public enum BackgroundKind { Blackboard, Greenboard, Pure, Custom, Whiteboard }

// Un trait vu par le rendu
public interface IStrokeLike
{
    string Color { get; }
    double Width { get; }
    ToolKind Tool { get; }
    IReadOnlyList<Pt> Points { get; }
    string? Shape { get; }
}

public enum ToolKind { Pen, Highlighter, Eraser, Laser, Select }
