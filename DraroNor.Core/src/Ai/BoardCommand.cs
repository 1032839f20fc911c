namespace DraroNor.Core.Ai;

/// <summary>One thing an assistant may ask the board to do.</summary>
public sealed record BoardCommand(
	string Do,
	string? Lang = null,
	string? Text = null,
	string[]? Options = null,
	bool Multiple = false);
