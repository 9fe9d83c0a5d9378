// A stand-in for the Windows Search OLE DB provider, used off Windows: the provider's error type.
using System.Data.Common;

namespace System.Data.OleDb;

/// <summary>A failure reported by the provider.</summary>
public sealed class OleDbException : DbException
{
    internal OleDbException(string message)
        : base(message)
    {
    }
}
