using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Threading;
using Nudge.Search.WsiHost;

internal class Program
{
    private static int Main(string[] args)
    {
        // Persistent mode owns stdin/stdout. The one-shot mode below stays as
        // a repeatable diagnostic.
        if (args.Length >= 1 && args[0] == "--serve")
        {
            Console.InputEncoding = Encoding.UTF8;
            // Built without a BOM so the first response line is plain JSON; AutoFlush is off, so
            // the writer has to flush each line for the controller to see it.
            var serverOut = new StreamWriter(
                Console.OpenStandardOutput(), new UTF8Encoding(false))
            {
                AutoFlush = false,
            };
            // --fake may come in any position after --serve.
            IWsiBackend backend = args.Contains("--fake")
                ? new FakeBackend()
                : new OleDbBackend();
            try
            {
                var input = new StreamReader(
                    Console.OpenStandardInput(), new UTF8Encoding(false));
                return new WsiServer(backend, serverOut).Run(input);
            }
            finally
            {
                // Runs even when Run throws, so the index connection is closed when serve mode
                // ends.
                backend.Dispose();
            }
        }
        // Usage/validation errors are usage errors (exit 2) and MUST NOT be this
        // tool's "search failed" signal — 3 is reserved for that.
        if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]))
        {
            Console.Error.WriteLine("usage: Nudge.Search.WsiHost <term> [maxRows] | --serve");
            return 2;
        }

        string term = args[0];
        // A non-numeric or non-positive maxRows falls back to 40 without complaint instead of
        // being a usage error.
        int max = args.Length > 1 && int.TryParse(args[1], out int m) && m > 0 ? m : 40;
        using var oneShotBackend = new OleDbBackend();
        try
        {
            // One-shot output has no id and no trailing newline, since there is only one response
            // to match.
            Console.Out.Write(Protocol.Ok(null, oneShotBackend.Query(term, max, CancellationToken.None)));
            return 0;
        }
        catch (Exception ex) when (ex is OleDbException or InvalidOperationException or DataException)
        {
            // A genuine provider/query failure is the "search failed" signal
            // (exit 3) — NOT an empty hit list, so miss-vs-failure stays
            // distinguishable end-to-end.
            Console.Out.Write(Protocol.Error(null, ex.Message));
            return 3;
        }
    }
}
