// A stand-in for the Windows Search OLE DB provider, used off Windows: the rows that a query found.
namespace System.Data.OleDb;

/// <summary>A forward-only reader over the rows of one query.</summary>
public sealed class OleDbDataReader : IDisposable
{
    private readonly List<string[]> _rows;
    private int _index = -1;
    // Set from the thread that cancels the command, read by the thread that reads the rows.
    private volatile bool _ended;

    internal OleDbDataReader(List<string[]> rows)
    {
        _rows = rows;
    }

    /// <summary>Moves to the next row; false once the rows run out or the command was cancelled.</summary>
    public bool Read()
    {
        return !_ended && ++_index < _rows.Count;
    }

    /// <summary>Whether the column of the current row holds no value.</summary>
    public bool IsDBNull(int ordinal)
    {
        return _rows[_index][ordinal] is null;
    }

    /// <summary>The column of the current row.</summary>
    public string GetString(int ordinal)
    {
        return _rows[_index][ordinal];
    }

    /// <summary>Ends the reader: the next <see cref="Read"/> returns false.</summary>
    internal void End()
    {
        _ended = true;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        End();
    }
}
