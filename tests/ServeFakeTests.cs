/*
 * Drives the host in serve mode with --fake. The tests check that each answer carries its
 * request's id, that a newer id replaces a running or older request, and that cancel and malformed
 * lines produce no output. They also check how a failure and max shape the answer.
 */
namespace Nudge.Search.WsiHost.Tests;

/// <summary>Serve mode over the fake backend: the line protocol and the rules of the worker.</summary>
public class ServeFakeTests
{
    private static string Rows(long id, string term)
    {
        // This is the expected answer for a term: a name row and then a content row, with each
        // backslash doubled by the JSON. Rows(1, "alpha") holds C:\\fake\\alpha.txt and
        // C:\\fake\\docs\\about-alpha.md.
        return "{\"id\":" + id + ",\"ok\":true,\"rows\":[{\"path\":\"C:\\\\fake\\\\" + term + ".txt\",\"name\":\"" + term
            + ".txt\",\"kind\":\"name\"},{\"path\":\"C:\\\\fake\\\\docs\\\\about-" + term + ".md\",\"name\":\"about-" + term
            + ".md\",\"kind\":\"content\"}]}";
    }

    [Fact]
    public void AnswersEachRequestWithItsId()
    {
        using var host = new HostProcess(null, "--serve", "--fake");
        host.Send("{\"id\":1,\"term\":\"alpha\"}");
        Assert.Equal(Rows(1, "alpha"), host.ReadLine());
        host.Send("{\"id\":2,\"term\":\"beta\"}");
        Assert.Equal(Rows(2, "beta"), host.ReadLine());
        Assert.Equal((string.Empty, 0), host.Close());
    }

    [Fact]
    public void NewerIdReplacesTheRunningQuery()
    {
        using var host = new HostProcess(null, "--serve", "--fake");
        host.Send("{\"id\":1,\"term\":\"sleep:5000:old\"}");
        host.Send("{\"id\":2,\"term\":\"new\"}");
        // The first line read belongs to id 2, so id 1's query wrote nothing once it was replaced.
        Assert.Equal(Rows(2, "new"), host.ReadLine());
        Assert.Equal((string.Empty, 0), host.Close());
    }

    [Fact]
    public void CancelStopsTheRunningQueryAndWritesNothing()
    {
        using var host = new HostProcess(null, "--serve", "--fake");
        host.Send("{\"id\":1,\"term\":\"sleep:5000:old\"}");
        host.Send("{\"id\":1,\"op\":\"cancel\"}");
        // Uncancelled, the sleep would end within the ten seconds that stdin's end waits for it.
        Assert.Equal((string.Empty, 0), host.Close());
    }

    [Fact]
    public void StaleRepeatedAndBadLinesAreDropped()
    {
        using var host = new HostProcess(null, "--serve", "--fake");
        host.Send("{\"id\":5,\"term\":\"a\"}");
        Assert.Equal(Rows(5, "a"), host.ReadLine());
        // The repeated id 5 and the lower id 4 are dropped, along with the blank, non-JSON and
        // id-less lines. The next line read is id 6, which shows that none of them wrote anything.
        host.Send("{\"id\":5,\"term\":\"repeated\"}");
        host.Send("{\"id\":4,\"term\":\"stale\"}");
        host.Send("   ");
        host.Send("not json");
        host.Send("{\"term\":\"no id\"}");
        host.Send("{\"id\":6,\"term\":\"b\"}");
        Assert.Equal(Rows(6, "b"), host.ReadLine());
        Assert.Equal((string.Empty, 0), host.Close());
    }

    [Fact]
    public void FailureAnswersAnErrorAndMaxCapsTheRows()
    {
        using var host = new HostProcess(null, "--serve", "--fake");
        host.Send("{\"id\":1,\"term\":\"fail\"}");
        Assert.Equal("{\"id\":1,\"ok\":false,\"error\":\"fake provider failure\"}", host.ReadLine());
        host.Send("{\"id\":2,\"term\":\"a\",\"max\":1}");
        // Max 1 keeps only the first row, the name row.
        Assert.Equal("{\"id\":2,\"ok\":true,\"rows\":[{\"path\":\"C:\\\\fake\\\\a.txt\",\"name\":\"a.txt\",\"kind\":\"name\"}]}", host.ReadLine());
        Assert.Equal((string.Empty, 0), host.Close());
    }
}
