/*
 * Runs the built host as a child process for the tests. The constructor starts it with piped
 * streams, Send writes request lines and ReadLine takes one answer. Close ends stdin and returns
 * what was left with the exit code, and Dispose kills a host that is still running.
 */
using System.Diagnostics;

namespace Nudge.Search.WsiHost.Tests;

/// <summary>The built program, started as the controller starts it, with stdin and stdout piped.</summary>
internal sealed class HostProcess : IDisposable
{
    private readonly Process _process;

    public HostProcess(string? stubRoot, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // The host runs as a dll through dotnet and is found next to the test assembly;
        // ArgumentList passes each argument without any quoting.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Nudge.Search.WsiHost.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        if (stubRoot is not null)
        {
            start.Environment["WSI_STUB_ROOT"] = stubRoot;
        }
        _process = Process.Start(start)!;
    }

    /// <summary>Runs a one-shot search to its end.</summary>
    public static (string Output, int ExitCode) Run(string? stubRoot, params string[] args)
    {
        using var host = new HostProcess(stubRoot, args);
        return host.Close();
    }

    public void Send(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    public string? ReadLine()
    {
        // After 20 seconds WaitAsync throws a TimeoutException, so a host that never answers fails
        // the test instead of hanging it. A null result means stdout has ended.
        return _process.StandardOutput.ReadLineAsync()
            .WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
    }

    /// <summary>Ends stdin, then returns what else was written and the exit code.</summary>
    public (string Output, int ExitCode) Close()
    {
        // Closing stdin is what ends the host. Output is read to its end before waiting, so the
        // child does not block on a full pipe.
        _process.StandardInput.Close();
        string rest = _process.StandardOutput.ReadToEnd();
        _process.WaitForExit();
        return (rest, _process.ExitCode);
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill();
        }
        _process.Dispose();
    }
}
