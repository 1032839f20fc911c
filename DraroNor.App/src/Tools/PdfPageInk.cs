using System.Windows;

namespace DraroNor.App.Tools;

/// <summary>A PDF page's ink: the page box, an overlay image and the page objects with their assets.</summary>
public sealed class PdfPageInk
{
    /// <summary>
    /// Page box as four numbers, defaulting to a unit box.
    /// </summary>
    public double[] Box = { 0, 0, 1, 1 };
    /// <summary>
    /// Null when the page has no overlay image.
    /// </summary>
    public byte[]? Overlay;
    public List<DraroNor.Core.Model.PageObject> Objects = new();
    public Dictionary<string, DraroNor.Core.Model.Asset> Assets = new();
}
