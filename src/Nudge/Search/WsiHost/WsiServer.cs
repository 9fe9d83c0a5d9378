using System.Data;
using System.Data.OleDb;
using System.Threading;

namespace Nudge.Search.WsiHost;

/// <summary>The worker half of <see cref="WsiServer"/>: it runs the queued request and writes its answer.</summary>
internal sealed partial class WsiServer
{
    private void WorkLoop()
    {
        while (true)
        {
            (long Id, string Term, int Max) request;
            CancellationToken ct;
            lock (_gate)
            {
                while (_queued is null && !_stopping)
                {
                    Monitor.Wait(_gate);
                }
                // A request queued before stdin closed is still answered; only then does the
                // worker stop.
                if (_queued is not { } queued)
                {
                    return;
                }
                request = queued;
                _queued = null;
                _runningId = request.Id;
                _runningCts = new CancellationTokenSource();
                ct = _runningCts.Token;
            }

            string? line;
            try
            {
                line = Protocol.Ok(request.Id, _backend.Query(request.Term, request.Max, ct));
            }
            catch when (ct.IsCancellationRequested)
            {
                // A replaced or cancelled query is no longer current, however it ended.
                line = null;
            }
            catch (Exception ex) when (ex is OleDbException or InvalidOperationException or DataException)
            {
                // The same failures one-shot mode reports with exit 3.
                line = Protocol.Error(request.Id, ex.Message);
            }

            lock (_gate)
            {
                // Checked again under the gate, so a cancel that lands after the query returned
                // still keeps its answer from being written.
                if (line is not null && !ct.IsCancellationRequested)
                {
                    _out.WriteLine(line);
                    _out.Flush();
                }
                _runningCts.Dispose();
                _runningCts = null;
            }
        }
    }
}
