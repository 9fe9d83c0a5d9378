/*
 * Checks the SQL name predicate and the JSON error escaping directly, without starting the host.
 */
namespace Nudge.Search.WsiHost.Tests;

/// <summary>The query text and the JSON that the jobs rest on.</summary>
public class WsiHostTests
{
    [Fact]
    public void NamePredicateQuotesEachWordAndIsNullWhenNoneIsLeft()
    {
        // q"x loses its quote, and a'b has its quote doubled for the SQL literal.
        Assert.Equal("CONTAINS(System.FileName, '\"a''b*\" AND \"qx*\"')", OleDbBackend.NamePredicate("a'b q\"x"));
        Assert.Null(OleDbBackend.NamePredicate(" \"\" \t\" "));
    }

    [Fact]
    public void ProtocolEscapesQuoteBackslashAndControlCharacters()
    {
        Assert.Equal("{\"id\":3,\"ok\":false,\"error\":\"a\\\"b\\\\c\\u0001\\n\"}", Protocol.Error(3, "a\"b\\c\u0001\n"));
    }
}
