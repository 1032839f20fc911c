/*
 * Holds one pen preset: tool, colour string and stroke width.
 */
namespace DraroNor.Core.Model;

public sealed class PenSlot
{
    public ToolKind Tool { get; set; }
    public string Color { get; set; } = "#FFFFFFFF";
    public double Width { get; set; } = 4;
}
