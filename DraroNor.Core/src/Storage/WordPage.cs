namespace DraroNor.Core.Storage;

// صفحة جاهزة للتصدير.
public sealed record WordPage(string Title, string Text, byte[] Png, int ImgW = 0, int ImgH = 0);
