using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

namespace DraroNor.Server;

// 출석 체크 코드 로직 — 비밀 키와 주기 번호로 4자리 코드를 만든다(HMAC-SHA256).
// 고정 코드가 정해진 항목은 그 코드를 그대로 쓴다.
public static class Attend
{
    public const long Step  = 30;   // 주기(초)
    public const long MinStay = 60; // 체크인 뒤 체크아웃까지 최소 체류(초)
    // 유예(초) — 주기 경계 직후 이 시간(주기의 절반을 넘지 않게) 안에는 앞 주기 코드도 받는다.
    public const long Grace = 8;

    // 4자리 코드.
    public static string Code(byte[] secret, long period)
    {
        // The period is written as a big-endian 8-byte counter, so a code for a given period is
        // the same on every machine holding the same secret.
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, period);
        var hash = HMACSHA256.HashData(secret, counter);
        // The top bit of the first byte is masked off so the 31-bit value is never negative and
        // the modulo gives 0..9999.
        var val = ((hash[0] & 0x7F) << 24) | (hash[1] << 16) | (hash[2] << 8) | hash[3];
        // D4 keeps leading zeros, so a value of 42 shows as "0042" and still compares as four
        // digits.
        return (val % 10000).ToString("D4");
    }

    // 화면에 보여줄 지금 코드 — 고정 코드가 있으면 그것, 없으면 지금 주기의 코드.
    public static string CurrentCode(AttRow a, long now) =>
        a.Code.Length > 0
            ? a.Code
            : Code(Convert.FromBase64String(a.Secret), now / a.Step);

    /// <summary>
    /// Always 1..Step. At now=90 with Step=30 it gives 30, not 0, because a new period has just
    /// begun.
    /// </summary>
    public static int SecondsLeft(AttRow a, long now) => (int)(a.Step - now % a.Step);

    // 입력 검증 — 숫자가 아닌 글자는 걸러낸다.
    // 유예는 회전 방식에만 있다: 고정 코드는 그 값과만 맞춘다.
    public static bool Ok(AttRow a, string typed, long now)
    {
        // Non-digit characters are stripped first, so "12 34" is checked as "1234".
        var digits = new string((typed ?? "").Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0) return false;
        if (a.Code.Length > 0) return digits == a.Code;
        var secret = Convert.FromBase64String(a.Secret);
        var cur = Code(secret, now / a.Step);
        if (digits == cur) return true;
        // 앞 주기 값은 새 주기의 처음 Grace초 안에서만.
        var prevOk = now % a.Step < Math.Min(Grace, a.Step / 2);
        return prevOk && digits == Code(secret, now / a.Step - 1);
    }

    // 셀 만한 요청인가(루프백이 아닌 요청). IP가 비면 안 센다.
    public static bool Counts(string ip) => ip.Length > 0 && !(IPAddress.TryParse(ip, out var a) && IPAddress.IsLoopback(a));
}
