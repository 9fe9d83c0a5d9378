using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Nudge.Search.WsiHost;

/// <summary>Immutable Wsi connector result row.</summary>
/// <param name="Path">The normalized search result path.</param>
/// <param name="Name">The file or folder display name.</param>
/// <param name="Kind">The WSI lane that produced the row.</param>
internal readonly record struct WsiRow(string Path, string Name, string Kind);

/// <summary>Live Wsi backend backed by <c>Search.CollatorDSO</c>.</summary>
internal sealed class OleDbBackend : IWsiBackend
{
    // Application=Windows is what gates results to the current user's own
    // item security — without it you get other users' files.
    private const string ConnString = "Provider=Search.CollatorDSO;Extended Properties=\"Application=Windows\"";
    private OleDbConnection? _conn;

    /// <summary>
    /// Build a quoted prefix predicate per whitespace-separated term, ANDed.
    /// CONTAINS rides the word index (prefix matching); LIKE '%x%' would be a
    /// 12 s indexed-property scan. Returns null when no usable term remains.
    /// Static + internal so the predicate shape is unit-testable with no WSI.
    /// </summary>
    internal static string? NamePredicate(string term)
    {
        // The term "a'b q\"x" becomes "a''b*" AND "qx*": quotes are stripped so a term cannot
        // close the phrase, and single quotes are doubled for the SQL literal.
        List<string> clauses = term
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Replace("\"", string.Empty, StringComparison.Ordinal)
                          .Replace("'", "''", StringComparison.Ordinal))
            .Where(w => w.Length > 0)
            .Select(w => "\"" + w + "*\"")
            .ToList();
        return clauses.Count == 0
            ? null
            : "CONTAINS(System.FileName, '" + string.Join(" AND ", clauses) + "')";
    }

    /// <inheritdoc />
    public List<WsiRow> Query(string term, int maxRows, CancellationToken ct)
    {
        // Content lane results are appended after name lane results, and the list is cut to
        // maxRows at the end, so name rows come first.
        string escaped = term.Replace("'", "''", StringComparison.Ordinal);
        // The same quoting rules as the name predicate, applied to the whole term at once for the
        // exclusion clause in the content lane.
        string escapedName = escaped.Replace("\"", string.Empty, StringComparison.Ordinal);
        var rows = new List<WsiRow>();
        try
        {
            if (_conn is null)
            {
                _conn = new OleDbConnection(ConnString);
                _conn.Open();
            }

            // Lane 1: filename/name-prefix first.
            // CONTAINS on the indexed FileName rides the word index (prefix).
            // Skipped when no usable term, in which case Lane 2 still runs.
            string? namePredicate = NamePredicate(term);
            if (namePredicate is not null)
            {
                Run(_conn,
                    $"SELECT TOP {maxRows} System.ItemPathDisplay, System.ItemNameDisplay " +
                    $"FROM SystemIndex WHERE scope='file:' AND {namePredicate} " +
                    "ORDER BY System.DateModified DESC",
                    "name", rows, ct);
            }

            // Lane 2: full-text keyword.
            // Exclude filename hits the name lane already returned.
            Run(_conn,
                $"SELECT TOP {maxRows} System.ItemPathDisplay, System.ItemNameDisplay " +
                $"FROM SystemIndex WHERE scope='file:' AND FREETEXT('{escaped}') " +
                $"AND NOT CONTAINS(System.FileName, '\"*{escapedName}*\"') " +
                "ORDER BY System.DateModified DESC",
                "content", rows, ct);
        }
        catch when (!ct.IsCancellationRequested)
        {
            // The connection is dropped after a real failure so the next query reopens a fresh
            // one; a cancelled query keeps the open connection for reuse.
            Dispose();
            throw;
        }

        return rows.Count <= maxRows ? rows : rows[..maxRows];
    }

    private static void Run(
        OleDbConnection conn, string sql, string kind, List<WsiRow> rows, CancellationToken ct)
    {
        // Checked before the command is built, so a search replaced between the two lanes never
        // starts the second one.
        ct.ThrowIfCancellationRequested();
        using var cmd = new OleDbCommand(sql, conn) { CommandTimeout = 5 };

        // Client-side CommandTimeout is unenforced against an unresponsive
        // SearchIndexer service. This CT registration is the real
        // cap: it aborts the native DataReader.Read on timeout + worker exit.
        using CancellationTokenRegistration cap =
            ct.Register(static c =>
            {
                try
                {
                    ((OleDbCommand)c!).Cancel();
                }
                catch (Exception ex) when (ex is OleDbException or InvalidOperationException)
                {
                    // Benign: command already completed / connection closed.
                }
            }, cmd);
        using OleDbDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Checked per row because a cancel may land after the reader has returned rows, and
            // the rest of them would only be thrown away.
            ct.ThrowIfCancellationRequested();
            string? path = r.IsDBNull(0) ? null : r.GetString(0);
            // Rows with no path are skipped since a result cannot be opened without one.
            if (string.IsNullOrEmpty(path))
            {
                continue;
            }
            // A null display name falls back to the last path segment, e.g. C:\a\b.txt gives
            // b.txt.
            string name = r.IsDBNull(1) ? Path.GetFileName(path) : r.GetString(1);
            rows.Add(new WsiRow(path, name ?? string.Empty, kind));
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _conn?.Dispose();
        _conn = null;
    }
}

/// <summary>Deterministic lifecycle backend. It must never touch the live Windows Search provider.</summary>
internal sealed class FakeBackend : IWsiBackend
{
    /// <inheritdoc />
    public List<WsiRow> Query(string term, int maxRows, CancellationToken ct)
    {
        if (term.StartsWith("sleep:", StringComparison.Ordinal))
        {
            // "sleep:500:foo" sleeps 500 ms, then answers as if the term were "foo"; a bad number
            // leaves the whole string as the term.
            string[] parts = term.Split(':', 3);
            if (parts.Length == 3 && int.TryParse(parts[1], out int sleepMs))
            {
                using var wakeOrCancel = new ManualResetEventSlim(false);
                // Returns early when ct is cancelled, so a test sleep ends as soon as a newer
                // request arrives.
                wakeOrCancel.Wait(sleepMs, ct);
                ct.ThrowIfCancellationRequested();
                term = parts[2];
            }
        }
        if (term == "crash")
        {
            // Exits the process to simulate a crashed helper, so the controller can be tested on
            // loss of the pipe.
            Environment.Exit(99);
        }
        if (term == "fail")
        {
            throw new InvalidOperationException("fake provider failure");
        }
        List<WsiRow> rows =
        [
            new("C:\\fake\\" + term + ".txt", term + ".txt", "name"),
            new("C:\\fake\\docs\\about-" + term + ".md", "about-" + term + ".md", "content"),
        ];
        // The fake always builds two rows; maxRows of 1 keeps only the name row.
        return rows.Count <= maxRows ? rows : rows[..maxRows];
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }
}

/// <summary>Compact JSONL ids/envelopes for request/cancel/result correlation.</summary>
internal static class Protocol
{
    /// <summary>Serialize a successful Wsi response envelope in a stable field order.</summary>
    /// <param name="id">Echoed request id, or <see langword="null"/> when a fail-fast result cannot carry one.</param>
    /// <param name="rows">Ordered result rows to serialize.</param>
    /// <returns>The compact JSON response line without its trailing delimiter.</returns>
    public static string Ok(long? id, List<WsiRow> rows)
    {
        var sb = new StringBuilder("{");
        AppendId(sb, id);
        sb.Append("\"ok\":true,\"rows\":[");
        for (int i = 0; i < rows.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            sb.Append("{\"path\":").Append(JsonStr(rows[i].Path))
              .Append(",\"name\":").Append(JsonStr(rows[i].Name))
              .Append(",\"kind\":").Append(JsonStr(rows[i].Kind))
              .Append('}');
        }
        return sb.Append("]}").ToString();
    }

    /// <summary>Serialize a failure response with an optional correlation id.</summary>
    /// <param name="id">Echoed request id, or <see langword="null"/> when unavailable.</param>
    /// <param name="message">JSON-escaped error text.</param>
    /// <returns>The compact JSON error line without its trailing delimiter.</returns>
    public static string Error(long? id, string message)
    {
        var sb = new StringBuilder("{");
        AppendId(sb, id);
        return sb.Append("\"ok\":false,\"error\":").Append(JsonStr(message)).Append('}').ToString();
    }

    private static void AppendId(StringBuilder sb, long? id)
    {
        if (id is long i)
        {
            // The id comes first and carries its own trailing comma so that "ok" follows directly;
            // with no id the object begins with "ok".
            sb.Append("\"id\":").Append(i.ToString(CultureInfo.InvariantCulture)).Append(',');
        }
    }

    private static string JsonStr(string s)
    {
        // The two extra characters are for the quotes; escapes can grow it further.
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        return sb.Append('"').ToString();
    }
}

/// <summary>
/// Persistent JSONL worker. The main thread is the only stdin reader; a
/// dedicated worker owns Wsi and replaces its pending query on every new id.
/// </summary>
internal sealed partial class WsiServer
{
    private readonly IWsiBackend _backend;
    private readonly TextWriter _out;
    private readonly object _gate = new();
    private (long Id, string Term, int Max)? _queued;
    /// <summary>
    /// Starts at -1 so that id 0 and any higher id are accepted as new before anything has run.
    /// </summary>
    private long _runningId = -1;
    private CancellationTokenSource? _runningCts;
    private bool _stopping;

    public WsiServer(IWsiBackend backend, TextWriter output)
    {
        _backend = backend;
        _out = output;
    }

    public int Run(TextReader input)
    {
        var worker = new Thread(WorkLoop)
        {
            IsBackground = true, // never keeps the process alive past stdin EOF
            Name = "wsi-query",
        };
        worker.Start();

        string? line;
        while ((line = input.ReadLine()) != null)
        {
            // Blank lines are skipped so keep-alive newlines from the controller do nothing.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            Accept(line);
        }

        lock (_gate)
        {
            // Set under the gate and pulsed so a worker waiting for work wakes and sees the stop
            // flag instead of waiting forever.
            _stopping = true;
            Monitor.Pulse(_gate);
        }
        // A native ADO.NET call cannot be safely interrupted; EOF gets one
        // bounded exit and then the background worker is abandoned.
        _ = worker.Join(TimeSpan.FromSeconds(10));
        return 0;
    }

    private void Accept(string line)
    {
        long id;
        string? op;
        string? term;
        int max;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(line);
            System.Text.Json.JsonElement root = doc.RootElement;
            id = root.GetProperty("id").GetInt64();
            op = root.TryGetProperty("op", out System.Text.Json.JsonElement opEl) ? opEl.GetString() : null;
            term = root.TryGetProperty("term", out System.Text.Json.JsonElement termEl) ? termEl.GetString() : null;
            // A missing, non-integer or non-positive max falls back to 40, the same default as
            // one-shot mode.
            max = root.TryGetProperty("max", out System.Text.Json.JsonElement maxEl) && maxEl.TryGetInt32(out int m) && m > 0
                ? m
                : 40;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Any parse failure, a missing or non-integer id, or a non-string op or term drops the
            // line, because no id means no reply can be correlated.
            return; // an envelope without an id has no response channel
        }

        lock (_gate)
        {
            if (op == "cancel")
            {
                // A cancel covers every request up to its id, so cancelling id 7 also clears a
                // queued id 5 but leaves a queued id 9 alone.
                if (_queued is { } queued && queued.Id <= id)
                {
                    _queued = null;
                }
                if (_runningId <= id)
                {
                    _runningCts?.Cancel();
                }
                return;
            }
            // Ids must rise strictly: a request whose id is not above both the running and queued
            // ids is dropped, so a resent or reordered line cannot restart an older search.
            if (id <= _runningId || (_queued is { } q && id <= q.Id))
            {
                return; // stale controller traffic must not start work
            }
            _queued = (id, term ?? string.Empty, max);
            // Cancelling the running query before the pulse lets the worker drop the old search
            // rather than finish it before picking up the newer term.
            _runningCts?.Cancel(); // only the newest requested id may be current
            Monitor.Pulse(_gate);
        }
    }
}

internal interface IWsiBackend : IDisposable
{
    List<WsiRow> Query(string term, int maxRows, CancellationToken ct);
}
