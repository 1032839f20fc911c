namespace DraroNor.Core.Protocol;

/// <summary>板から届いた 1 件の入力。Button のときだけ ButtonCode が有効。</summary>
public readonly record struct RawBoardEvent(RawKind Kind, int Board, int V1, int V2, int V3, int V4, int ButtonCode);
