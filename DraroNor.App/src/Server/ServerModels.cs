/*
 * Positional records that hold voter, attendee, live attendance and vote result data, with no
 * behavior of their own.
 */
using System.Collections.Generic;

namespace DraroNor.App.Server;

/// <summary>
/// Record equality compares the Choices array by reference, so two voters whose choices match in
/// separate arrays are not equal.
/// </summary>
public sealed record Voter(string Device, string Name, string Ip, long Ts, int[] Choices);

public sealed record Attendee(string Key, string Name, string Ip, long In, long Out, bool Manual);

public sealed record AttLive(
    string Code, int Left, bool Rotating, bool Ended, string Title, List<Attendee> People);

public sealed record VoteResult(
    string Question, string[] Options, int[] Counts, int Voters, bool Ended, bool Multiple);
