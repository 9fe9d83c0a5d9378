/*
 * Runs the built host against a fresh temporary folder of five files. Their names, text and
 * modification days are chosen so that each test knows which rows come back and in what order.
 * xUnit builds a new instance for each test, so every test gets its own files, and Dispose deletes
 * the folder.
 */
namespace Nudge.Search.WsiHost.Tests;

/// <summary>One-shot and serve mode over the live backend, on the stand-in index of a temporary folder.</summary>
public sealed class LiveBackendTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("wsi-").FullName;

    public LiveBackendTests()
    {
        Write("report-old.txt", "nothing here", 1);
        Write(Path.Combine("sub", "Report_new.md"), "none", 2);
        Write(Path.Combine("sub", "old.txt"), "REPORT.", 1);
        Write("notes.txt", "the report is done", 3);
        Write("other.txt", "reporting elsewhere", 4);
    }

    private void Write(string name, string text, int day)
    {
        string path = Path.Combine(_root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // Only the day varies, so a higher day number means a newer file.
        File.SetLastWriteTimeUtc(path, new DateTime(2026, 1, day, 0, 0, 0, DateTimeKind.Utc));
    }

    private string Row(string name, string kind)
    {
        string path = Path.Combine(_root, name);
        return "{\"path\":\"" + path + "\",\"name\":\"" + Path.GetFileName(path) + "\",\"kind\":\"" + kind + "\"}";
    }

    [Fact]
    public void OneShotFindsNameRowsThenContentRowsNewestFirst()
    {
        // Report_new.md splits at _ and . into Report, new and md, so its name matches report.
        // other.txt holds only reporting, not the word report, so it is absent. Name rows come
        // before content rows, and each group is newest first: day 2 before day 1, then day 3
        // before day 1.
        string expected = "{\"ok\":true,\"rows\":[" + Row("sub/Report_new.md", "name") + "," + Row("report-old.txt", "name")
            + "," + Row("notes.txt", "content") + "," + Row("sub/old.txt", "content") + "]}";
        Assert.Equal((expected, 0), HostProcess.Run(_root, "report", "10"));
    }

    [Fact]
    public void OneShotKeepsMaxRowsAndTellsFailureFromUsage()
    {
        Assert.Equal(("{\"ok\":true,\"rows\":[" + Row("sub/Report_new.md", "name") + "]}", 0), HostProcess.Run(_root, "report", "1"));
        (string output, int exitCode) = HostProcess.Run(Path.Combine(_root, "missing"), "report");
        Assert.StartsWith("{\"ok\":false,\"error\":", output);
        Assert.Equal(3, exitCode);
        Assert.Equal((string.Empty, 2), HostProcess.Run(_root, " "));
    }

    [Fact]
    public void ServeAnswersFromTheIndex()
    {
        using var host = new HostProcess(_root, "--serve");
        host.Send("{\"id\":1,\"term\":\"notes\"}");
        Assert.Equal("{\"id\":1,\"ok\":true,\"rows\":[" + Row("notes.txt", "name") + "]}", host.ReadLine());
        Assert.Equal((string.Empty, 0), host.Close());
    }

    public void Dispose()
    {
        Directory.Delete(_root, true);
    }
}
