/*
 * Keeps shares, votes with their ballots, and attendance sessions with their check-ins in one
 * SQLite file, and keeps per-share and per-vote folders on disk under the given directory. Every
 * operation opens a new connection through Open, runs one statement through Exec or Query with
 * named parameters, and disposes it, so no connection state carries between calls. The private
 * Map, VMap, AMap and CMap readers turn rows into records by column position, so they must match
 * the SELECT lists they are used with. Check and AddNames share one lock on this instance, so
 * check-in decisions and hand-added key numbering run one at a time. CleanupExpired removes
 * whatever has passed its expiry.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace DraroNor.Server;

public sealed class Db
{
    private readonly string _cs;
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// Readers index columns by position, so VMap depends on this exact order: names is index 8.
    /// </summary>
    private const string VSel = "SELECT id,title,question,multiple,options,created,expires,ended,names FROM votes";
    /// <summary>
    /// COALESCE gives 30 where step is NULL, so AMap can read index 7 without a null check.
    /// </summary>
    private const string ASel = "SELECT id,title,created,expires,ended,code,secret,COALESCE(step,30) FROM attend";
    /// <summary>
    /// Ends in a WHERE clause, so callers append " AND ..." rather than another WHERE, and always
    /// bind $i.
    /// </summary>
    private const string CSel = "SELECT key,name,ip,tin,tout,manual,removed FROM checks WHERE att_id=$i";

    public string SharesDir { get; }
    public string VotesDir { get; }
    /// <summary>
    /// Returns the path of the vote's board.png, or null when the vote's folder has no such file.
    /// </summary>
    public string? BoardImage(string id) { string f = Path.Combine(VotesDir, id, "board.png"); return File.Exists(f) ? f : null; }

    // serialises check-in/out so one device cannot slip two entries past the rotation through in parallel
    private readonly object _att = new();

    public Db(string dir)
    {
        Directory.CreateDirectory(dir);
        // each upload gets its own folder and its files live there, so the browser can fetch the page image itself
        SharesDir = Path.Combine(dir, "shares");
        Directory.CreateDirectory(SharesDir);
        VotesDir = Path.Combine(dir, "votes");
        Directory.CreateDirectory(VotesDir);
        // Shared cache lets the many short-lived connections opened by Open share one cache within
        // the process.
        var b = new SqliteConnectionStringBuilder { DataSource = Path.Combine(dir, "draronor.db"), Cache = SqliteCacheMode.Shared };
        _cs = b.ToString();
        // IF NOT EXISTS makes this safe to run on every start against an existing database.
        Exec("""
            CREATE TABLE IF NOT EXISTS shares(code TEXT PRIMARY KEY, title TEXT, created INTEGER, expires INTEGER, pages INTEGER, bytes INTEGER);
            CREATE TABLE IF NOT EXISTS votes(id TEXT PRIMARY KEY, title TEXT, question TEXT, multiple INTEGER, options TEXT, created INTEGER, expires INTEGER, ended INTEGER DEFAULT 0);
            CREATE TABLE IF NOT EXISTS ballots(vote_id TEXT, device TEXT, choices TEXT, ts INTEGER, PRIMARY KEY(vote_id, device));
            CREATE TABLE IF NOT EXISTS attend(id TEXT PRIMARY KEY, title TEXT, created INTEGER, expires INTEGER, ended INTEGER DEFAULT 0, code TEXT, secret TEXT);
            CREATE TABLE IF NOT EXISTS checks(att_id TEXT, key TEXT, name TEXT, ip TEXT, tin INTEGER, tout INTEGER DEFAULT 0, manual INTEGER DEFAULT 0, removed INTEGER DEFAULT 0, PRIMARY KEY(att_id, key));
            """);
        // Columns added after the first schema; rows that already exist take the DEFAULT value.
        foreach (var sql in new[] { "attend ADD COLUMN step INTEGER DEFAULT 30", "votes ADD COLUMN names INTEGER DEFAULT 0",
                     "ballots ADD COLUMN name TEXT DEFAULT ''", "ballots ADD COLUMN ip TEXT DEFAULT ''", "ballots ADD COLUMN removed INTEGER DEFAULT 0" })
            try { Exec($"ALTER TABLE {sql}"); } catch (SqliteException) { } // already there

    }

    /// <summary>
    /// The caller owns the returned connection and disposes it.
    /// </summary>
    private SqliteConnection Open() { var c = new SqliteConnection(_cs); c.Open(); return c; }

    /// <summary>
    /// A null value is bound as DBNull. Returns the affected row count, which RemoveBallot,
    /// RemoveCheck and CheckOut test against zero.
    /// </summary>
    private int Exec(string sql, params (string, object?)[] p)
    {
        using var c = Open(); using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        foreach (var (k, v) in p) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// All rows are read into the list before the connection is disposed. The map function sees the
    /// reader on the current row only.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] p)
    {
        using var c = Open(); using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        foreach (var (k, v) in p) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    /// <summary>
    /// Unix seconds. Every created, expires, ts, tin and tout value uses this unit.
    /// </summary>
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Each random byte picks one character: byte 200 gives 200 % 32 = 8, which is 'J'. Eight
    /// characters from 32 symbols give 40 bits.
    /// </summary>
    public static string NewCode(int len = 8)
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(len);
        var chars = new char[len];
        for (int i = 0; i < len; i++) chars[i] = Alphabet[bytes[i] % Alphabet.Length];
        return new string(chars);
    }

    // ------------------------------------------------------------------ shares

    public void AddShare(ShareRow s) =>
        Exec("INSERT INTO shares VALUES($c,$t,$cr,$e,$p,$b)",
            ("$c", s.Code), ("$t", s.Title), ("$cr", s.Created), ("$e", s.Expires), ("$p", s.Pages), ("$b", s.Bytes));

    /// <summary>
    /// code is the primary key, so there is at most one row; FirstOrDefault yields null when there
    /// is none.
    /// </summary>
    public ShareRow? GetShare(string code) =>
        Query("SELECT code,title,created,expires,pages,bytes FROM shares WHERE code=$c", Map, ("$c", code)).FirstOrDefault();

    public List<ShareRow> Shares() =>
        Query("SELECT code,title,created,expires,pages,bytes FROM shares ORDER BY created DESC", Map);

    private static ShareRow Map(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetInt64(3), r.GetInt32(4), r.GetInt64(5));

    public void DeleteShare(string code)
    {
        Exec("DELETE FROM shares WHERE code=$c", ("$c", code));
        // only remove a folder that really is the share's own, never anything else
        var dir = Path.Combine(SharesDir, code);
        // A code holding a path separator fails the name test. For "a/b", GetFileName gives "b",
        // so the folder is left alone.
        if (Directory.Exists(dir) && Path.GetFileName(dir) == code) Directory.Delete(dir, true);
    }

    // ------------------------------------------------------------------ voting

    public void AddVote(VoteRow v) =>
        Exec("INSERT INTO votes(id,title,question,multiple,options,created,expires,ended,names) VALUES($i,$t,$q,$m,$o,$c,$e,0,$n)",
            ("$i", v.Id), ("$t", v.Title), ("$q", v.Question), ("$m", v.Multiple ? 1 : 0),
            ("$o", JsonSerializer.Serialize(v.Options)), ("$c", v.Created), ("$e", v.Expires), ("$n", v.Names ? 1 : 0));

    /// <summary>
    /// Options are stored as a JSON array; a JSON null becomes an empty array. A NULL names column
    /// reads as false.
    /// </summary>
    private static VoteRow VMap(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3) == 1,
        JsonSerializer.Deserialize<string[]>(r.GetString(4)) ?? [], r.GetInt64(5), r.GetInt64(6), r.GetInt32(7) == 1,
        !r.IsDBNull(8) && r.GetInt32(8) == 1);

    public VoteRow? GetVote(string id) =>
        Query(VSel + " WHERE id=$i", VMap, ("$i", id)).FirstOrDefault();

    public List<VoteRow> Votes() =>
        Query(VSel + " ORDER BY created DESC", VMap);

    /// <summary>
    /// Only sets the flag; the vote and its ballots stay until DeleteVote.
    /// </summary>
    public void EndVote(string id) =>
        Exec("UPDATE votes SET ended=1 WHERE id=$i", ("$i", id));

    // the vote's folder holds its page image, so it goes with the vote, same as a share
    public void DeleteVote(string id)
    {
        // Ballots go first, then the vote row, then its folder.
        Exec("DELETE FROM ballots WHERE vote_id=$i", ("$i", id));
        Exec("DELETE FROM votes WHERE id=$i", ("$i", id));
        var dir = Path.Combine(VotesDir, id);
        if (Directory.Exists(dir) && Path.GetFileName(dir) == id) Directory.Delete(dir, true);
    }

    /// <summary>
    /// Returns false without a query when Attend.Counts rejects the address. Removed ballots still
    /// match, because there is no removed filter here.
    /// </summary>
    public bool VotedFrom(string id, string ip) =>
        Attend.Counts(ip) && Query("SELECT 1 FROM ballots WHERE vote_id=$i AND ip=$p", _ => 1, ("$i", id), ("$p", ip)).Count > 0;

    /// <summary>
    /// Removed ballots also count here, so a device whose ballot was removed still reads as having
    /// voted.
    /// </summary>
    public bool HasVoted(string id, string device) =>
        Query("SELECT 1 FROM ballots WHERE vote_id=$i AND device=$d", _ => 1, ("$i", id), ("$d", device)).Count > 0;

    /// <summary>
    /// The (vote_id, device) primary key makes a second insert for the same device throw, which is
    /// turned into false.
    /// </summary>
    public bool Cast(string id, string device, int[] choices, string name = "", string ip = "")
    {
        try
        {
            Exec("INSERT INTO ballots(vote_id,device,choices,ts,name,ip,removed) VALUES($i,$d,$c,$t,$n,$p,0)",
                ("$i", id), ("$d", device), ("$c", JsonSerializer.Serialize(choices)), ("$t", Now()), ("$n", name), ("$p", ip));
            return true;
        }
        catch (SqliteException) { return false; } // same device twice
    }

    public List<int[]> Ballots(string id) => BallotRows(id).Select(b => b.Choices).ToList();

    /// <summary>
    /// COALESCE covers rows written before name, ip and removed existed. Removed ballots are left
    /// out, in cast order.
    /// </summary>
    public List<BallotRow> BallotRows(string id) =>
        Query("SELECT device,choices,COALESCE(name,''),COALESCE(ip,''),ts FROM ballots WHERE vote_id=$i AND COALESCE(removed,0)=0 ORDER BY ts",
            r => new BallotRow(r.GetString(0), JsonSerializer.Deserialize<int[]>(r.GetString(1)) ?? [], r.GetString(2), r.GetString(3), r.GetInt64(4)), ("$i", id));

    // mark removed instead of deleting, so the device cannot simply vote again
    public bool RemoveBallot(string id, string device) =>
        Exec("UPDATE ballots SET removed=1 WHERE vote_id=$i AND device=$d", ("$i", id), ("$d", device)) > 0;

    // keep it tidy, two to forty characters, no control or format characters
    public static string? CleanName(string? s)
    {
        // Drops control and format characters, including zero-width ones.
        var t = new string((s ?? "").Where(ch => !char.IsControl(ch) && char.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.Format).ToArray());
        // Splitting on null separators splits on any whitespace, so "  Ana \t Li " becomes "Ana
        // Li", length 6.
        t = string.Join(' ', t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        int n = t.Length;
        // Length is counted after cleaning. Null or empty input becomes "" and so returns null.
        return n < 2 || n > 40 ? null : t;
    }

    // ------------------------------------------------------------------ attendance

    public void AddAttendance(AttRow a) =>
        Exec("INSERT INTO attend(id,title,created,expires,ended,code,secret,step) VALUES($i,$t,$c,$e,0,$k,$s,$p)",
            ("$i", a.Id), ("$t", a.Title), ("$c", a.Created), ("$e", a.Expires), ("$k", a.Code), ("$s", a.Secret), ("$p", a.Step));

    /// <summary>
    /// Index 7 is the COALESCE'd step column from ASel.
    /// </summary>
    private static AttRow AMap(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetInt64(3), r.GetInt32(4) == 1, r.GetString(5), r.GetString(6), r.GetInt64(7));

    public AttRow? GetAttendance(string id) =>
        Query(ASel + " WHERE id=$i", AMap, ("$i", id)).FirstOrDefault();

    public List<AttRow> Attendances() =>
        Query(ASel + " ORDER BY created DESC", AMap);

    public void EndAttendance(string id) =>
        Exec("UPDATE attend SET ended=1 WHERE id=$i", ("$i", id));

    /// <summary>
    /// Attendance has no folder, so only the two tables are cleared: checks first, then the
    /// session.
    /// </summary>
    public void DeleteAttendance(string id)
    {
        Exec("DELETE FROM checks WHERE att_id=$i", ("$i", id));
        Exec("DELETE FROM attend WHERE id=$i", ("$i", id));
    }

    /// <summary>
    /// The removed flag comes back beside the row, since CheckRow itself does not carry it.
    /// </summary>
    private static (CheckRow, bool) CMap(SqliteDataReader r) => (
        new CheckRow(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetInt64(4), r.GetInt32(5) == 1),
        r.GetInt32(6) == 1);

    // hand-added names ride in the same table under an 'm' + number key
    public List<CheckRow> Checks(string id) =>
        Query(CSel + " AND removed=0 ORDER BY tin, rowid", CMap, ("$i", id))
            .Select(x => x.Item1).ToList();

    /// <summary>
    /// Returns the entry with its removed flag, or null. The device key is tried first, then the
    /// address.
    /// </summary>
    public (CheckRow Row, bool Removed)? Who(string id, string device, string ip, bool byAddress)
    {
        // Casting to a nullable tuple makes FirstOrDefault give null rather than a default tuple.
        var row = Query(CSel + " AND key=$k", CMap, ("$i", id), ("$k", device)).Cast<(CheckRow, bool)?>().FirstOrDefault();
        // A device match wins even when that entry is removed, so Check can answer "removed".
        if (row != null) return row;
        // nothing under this device, so fall back to the address only when it counts and
        // the matching entry is not one somebody typed in by hand
        return byAddress && Attend.Counts(ip)
            ? Query(CSel + " AND ip=$p AND manual=0 ORDER BY tin LIMIT 1", CMap, ("$i", id), ("$p", ip)).Cast<(CheckRow, bool)?>().FirstOrDefault()
            : null;
    }

    /// <summary>
    /// Returns a status word. The first visit checks in ("in"), the second checks out ("out"), and
    /// later visits give "done".
    /// </summary>
    public string Check(string id, string device, string ip, string name, string code, bool byAddress, long now)
    {
        lock (_att)
        {
        var a = GetAttendance(id);
        // An unknown id and an ended session both answer "ended".
        if (a == null || a.Ended) return "ended";
        if (!Attend.Ok(a, code, now)) return "code";
        if (Who(id, device, ip, byAddress) is { } p)
        {
            if (p.Removed) return "removed";
            if (p.Row.Out != 0) return "done";
            // A checkout sooner than Attend.MinStay seconds after check-in is refused and nothing
            // is written.
            if (now - p.Row.In < Attend.MinStay) return "wait";
            // The update uses the matched row's key, which differs from device when Who matched by
            // address.
            Exec("UPDATE checks SET tout=$o WHERE att_id=$i AND key=$k", ("$o", now), ("$i", id), ("$k", p.Row.Key));
            return "out";
        }
        // The name is only needed and checked for a new check-in; it is ignored on checkout.
        var clean = CleanName(name);
        if (clean == null) return "name";
        Exec("INSERT INTO checks(att_id,key,name,ip,tin,tout,manual,removed) VALUES($i,$k,$n,$p,$t,0,0,0)",
            ("$i", id), ("$k", device), ("$n", clean), ("$p", ip), ("$t", now));
        return "in";
        }
    }

    public int AddNames(string id, IEnumerable<string> names)
    {
        lock (_att)
        {
        // n counts every row of the session, including removed and device rows. With 5 rows, the
        // next keys are m6, m7 and so on.
        int n = Query("SELECT COUNT(*) FROM checks WHERE att_id=$i", r => r.GetInt32(0), ("$i", id)).First(), added = 0;
        foreach (var raw in names)
        {
            var clean = CleanName(raw);
            // Names that fail CleanName are skipped silently; added counts only inserted rows.
            if (clean == null) continue;
            Exec("INSERT INTO checks(att_id,key,name,ip,tin,tout,manual,removed) VALUES($i,$k,$n,'',$t,0,1,0)",
                ("$i", id), ("$k", "m" + ++n), ("$n", clean), ("$t", Now()));
            added++;
        }
        return added;
        }
    }

    // mark removed instead of deleting, so the device cannot simply check in again
    public bool RemoveCheck(string id, string key) =>
        Exec("UPDATE checks SET removed=1 WHERE att_id=$i AND key=$k", ("$i", id), ("$k", key)) > 0;

    // check out by hand somebody who forgot to
    public bool CheckOut(string id, string key) =>
        Exec("UPDATE checks SET tout=$o WHERE att_id=$i AND key=$k AND tout=0", ("$o", Now()), ("$i", id), ("$k", key)) > 0;

    /// <summary>
    /// With three options, a ballot [0,2] adds to give [1,0,1]. Indexes outside the range are
    /// ignored. One ballot can count several options, so the sum can exceed Voters.
    /// </summary>
    public int[] Counts(VoteRow v)
    {
        var counts = new int[v.Options.Length];
        foreach (var b in Ballots(v.Id))
            foreach (var c in b)
                if (c >= 0 && c < counts.Length) counts[c]++;
        return counts;
    }

    /// <summary>
    /// Counts ballots that are not removed.
    /// </summary>
    public int Voters(string id) => Ballots(id).Count;

    // ------------------------------------------------------------------ housekeeping

    public int CleanupExpired()
    {
        // One timestamp serves all three passes. An Expires of 0 means the item never expires.
        long now = Now();
        int n = 0;
        foreach (var s in Shares().Where(s => s.Expires > 0 && s.Expires < now))
        { DeleteShare(s.Code); n++; }
        foreach (var v in Votes().Where(v => v.Expires > 0 && v.Expires < now))
        { DeleteVote(v.Id); n++; }
        foreach (var a in Attendances().Where(a => a.Expires > 0 && a.Expires < now)) // the checks go with it in DeleteAttendance
        { DeleteAttendance(a.Id); n++; }
        return n;
    }

    /// <summary>
    /// Sums file sizes under SharesDir recursively; vote folders are not included. Returns 0 when
    /// the folder is missing.
    /// </summary>
    public long StorageBytes() =>
        Directory.Exists(SharesDir) ? new DirectoryInfo(SharesDir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
}
