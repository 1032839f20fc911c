/*
 * Declares two sealed, immutable records that carry rows of server data.
 */
namespace DraroNor.Server;

/// <summary>
/// Step defaults to the constant Attend.Step when the caller omits it.
/// </summary>
public sealed record AttRow(
    string Id, string Title, long Created, long Expires, bool Ended,
    string Code, string Secret, long Step = Attend.Step);

public sealed record CheckRow(
    string Key, string Name, string Ip, long In, long Out, bool Manual);
