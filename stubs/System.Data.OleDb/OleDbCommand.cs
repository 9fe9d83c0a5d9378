// A stand-in for the Windows Search OLE DB provider, used off Windows: it runs the SELECTs that the
// search host builds (TOP, CONTAINS and NOT CONTAINS on System.FileName, FREETEXT, ORDER BY
// System.DateModified DESC) over the files below the connection's folder.
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Data.OleDb;

/// <summary>A query over the stand-in index.</summary>
public sealed partial class OleDbCommand : IDisposable
{
    private readonly string _sql;
    private readonly OleDbConnection _connection;
    private OleDbDataReader? _reader;

    /// <summary>Creates a command for the SQL on the connection.</summary>
    public OleDbCommand(string sql, OleDbConnection connection)
    {
        _sql = sql;
        _connection = connection;
    }

    /// <summary>Seconds the query may take; the file system answers without a wait, so it is not enforced.</summary>
    public int CommandTimeout { get; set; }

    /// <summary>Ends the open reader, as the provider aborts a running query.</summary>
    public void Cancel()
    {
        _reader?.End();
    }

    /// <summary>Runs the query: two columns a row, the full path and the file name.</summary>
    public OleDbDataReader ExecuteReader()
    {
        string root = _connection.Root ?? throw new InvalidOperationException("The connection is not open.");
        IEnumerable<FileInfo> files = new DirectoryInfo(root).EnumerateFiles(
            "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
        foreach (Match m in Predicate().Matches(_sql))
        {
            // '' inside the SQL literal is one '.
            string literal = m.Groups["lit"].Value.Replace("''", "'", StringComparison.Ordinal);
            Func<FileInfo, bool> test = m.Groups["freetext"].Success
                ? f => HasAnyWord(f, literal)
                : f => NameMatches(f.Name, literal);
            bool negated = m.Groups["not"].Success;
            files = files.Where(f => test(f) != negated);
        }
        if (_sql.Contains("ORDER BY System.DateModified DESC", StringComparison.Ordinal))
        {
            files = files.OrderByDescending(f => f.LastWriteTimeUtc);
        }
        Match top = Top().Match(_sql);
        if (top.Success)
        {
            files = files.Take(int.Parse(top.Groups[1].Value, CultureInfo.InvariantCulture));
        }
        _reader = new OleDbDataReader(files.Select(f => new[] { f.FullName, f.Name }).ToList());
        return _reader;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _reader = null;
    }

    // Every quoted clause must match: a word of the name starts with the clause's text, its *s set aside.
    private static bool NameMatches(string name, string literal)
    {
        List<string> words = Words(name).ToList();
        return Clause().Matches(literal).All(c =>
        {
            string prefix = c.Groups[1].Value.Replace("*", string.Empty, StringComparison.Ordinal);
            return words.Any(w => w.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        });
    }

    // The file's text holds at least one of the literal's words.
    private static bool HasAnyWord(FileInfo file, string literal)
    {
        HashSet<string> text;
        try
        {
            text = new HashSet<string>(Words(File.ReadAllText(file.FullName)), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read has no text to match.
            return false;
        }
        return Words(literal).Any(text.Contains);
    }

    // Words are split at each character that is not a letter or digit.
    private static IEnumerable<string> Words(string text)
    {
        return NonWord().Split(text).Where(w => w.Length > 0);
    }

    [GeneratedRegex(@"(?<not>NOT )?CONTAINS\(System\.FileName, '(?<lit>(?:[^']|'')*)'\)|(?<freetext>FREETEXT)\('(?<lit>(?:[^']|'')*)'\)")]
    private static partial Regex Predicate();

    [GeneratedRegex(@"\bTOP (\d+)")]
    private static partial Regex Top();

    [GeneratedRegex("\"([^\"]*)\"")]
    private static partial Regex Clause();

    [GeneratedRegex(@"[^\p{L}\p{Nd}]+")]
    private static partial Regex NonWord();
}
