namespace DraroNor.Core.Ai;

/// <summary>A page of the teacher's materials: board and 1-based page.</summary>
public sealed record PageRef(int Board, int Page)
{
    /// <summary>The thumbnails' numbering, e.g. "01-23".</summary>
    public string Label => $"{Board:00}-{Page:00}";
}
