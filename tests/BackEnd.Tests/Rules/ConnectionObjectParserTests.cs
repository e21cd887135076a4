/*
 * Checks that the connection-string parser splits text into keys and values and that a parsed
 * dictionary turns back into connection-string text.
 */
using LANLADOR.Database.SQL.Abstractions;

namespace BackEnd.Tests.Rules;

public class ConnectionObjectParserTests
{
    [Fact]
    public void Parsing_keeps_later_equals_signs_drops_bare_segments_and_ignores_key_case()
    {
        // After trimming, the bare segment "junk" and the empty segment are dropped, the later
        // "user id" overrides "User Id" regardless of case, and only the first equals sign splits,
        // so two keys remain.
        var dictionary = ConnectionObjectParser.ToConnectionDictionary(" User Id=u;Password=a=b;junk;;user id=v ");

        Assert.Equal(2, dictionary.Count);
        Assert.Equal("v", dictionary["USER ID"]);
        Assert.Equal("a=b", dictionary["password"]);
    }

    [Fact]
    public void A_dictionary_turns_back_into_a_connection_string_ending_in_a_semicolon()
    {
        var connectionString = ConnectionObjectParser.ToConnectionString(ConnectionObjectParser.ToConnectionDictionary("Data Source=/tmp/a.db;Pooling=false"));

        Assert.Equal("Data Source=/tmp/a.db;Pooling=false;", connectionString);
    }
}
