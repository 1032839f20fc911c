namespace DraroNor.Server;

/// <summary>
/// Created and Expires are stored as long values, and Bytes is a total size.
/// </summary>
public sealed record ShareRow(string Code, string? Title, long Created, long Expires, int Pages, long Bytes);

// 투표 — 질문과 선택지, 다중 선택 여부, 만료·종료 상태를 담는다.
public sealed record VoteRow(string Id, string Title, string Question, bool Multiple, string[] Options, long Created, long Expires, bool Ended, bool Names = false);

// 투표용지 — 기기, 고른 선택지 번호, 이름, IP, 시각.
public sealed record BallotRow(string Device, int[] Choices, string Name, string Ip, long Ts);
