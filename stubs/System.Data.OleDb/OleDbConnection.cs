// A stand-in for the Windows Search OLE DB provider, used off Windows: its index is every file below
// the folder that WSI_STUB_ROOT names (unset: the user's home folder).
namespace System.Data.OleDb;

/// <summary>A connection to the stand-in index.</summary>
public sealed class OleDbConnection : IDisposable
{
    /// <summary>Creates a closed connection; the connection string names the real provider and is not read.</summary>
    public OleDbConnection(string connectionString)
    {
    }

    /// <summary>The indexed folder once the connection is open, else null.</summary>
    internal string? Root { get; private set; }

    /// <summary>Opens the index; fails as the provider does when no indexer answers.</summary>
    public void Open()
    {
        string root = Environment.GetEnvironmentVariable("WSI_STUB_ROOT") is { Length: > 0 } named
            ? named
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!Directory.Exists(root))
        {
            throw new OleDbException("No search index answers: the folder '" + root + "' does not exist.");
        }
        Root = root;
    }

    /// <summary>Closes the connection.</summary>
    public void Dispose()
    {
        Root = null;
    }
}
