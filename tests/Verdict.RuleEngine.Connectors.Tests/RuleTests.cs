/*
 * Unit-tests helpers on their own. It covers JsonPathLite selection, parsing and truthiness;
 * CanonicalJson serialization and number handling; ApiConnector's path and body templates; and
 * DbValueConversion both ways between JSON rule values and database values. Each case feeds a
 * fixed input and compares the exact output or expects a given exception type.
 */
using System.Data;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Connectors.Api;
using Verdict.RuleEngine.Connectors.Db;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Connectors.Tests;

public class RuleTests
{
    /// <summary>
    /// Nested object, array of objects, and a key with an apostrophe to test quoted bracket access.
    /// </summary>
    private const string Doc = """{"a":{"b":"x"},"list":[{"n":1},{"n":2}],"it's":5}""";

    /// <summary>
    /// An index past the end, an index on an object and a property on an array each select null
    /// instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("$.a.b", "\"x\"")]
    [InlineData("$['a'][\"b\"]", "\"x\"")]
    [InlineData("$.list[1].n", "2")]
    [InlineData("$['it's']", "5")]
    [InlineData("$.list[2]", null)]
    [InlineData("$.a[0]", null)]
    [InlineData("$.list.n", null)]
    public void JsonPathLite_selects_properties_and_indexes(string path, string? expected)
    {
        Assert.Equal(expected, JsonPathLite.Select(JsonNode.Parse(Doc), path)?.ToJsonString());
    }

    /// <summary>
    /// A path must start with $ and use no recursive descent, no negative or non-numeric index, and
    /// no unclosed bracket.
    /// </summary>
    [Theory]
    [InlineData("a.b")]
    [InlineData("$..a")]
    [InlineData("$[-1]")]
    [InlineData("$[x]")]
    [InlineData("$['a'")]
    [InlineData("$a")]
    public void JsonPathLite_rejects_malformed_paths(string path)
    {
        Assert.Throws<FormatException>(() => JsonPathLite.Parse(path));
    }

    /// <summary>
    /// Only false, null and the empty string are falsy; 0, an empty array and "no" count as truthy.
    /// </summary>
    [Theory]
    [InlineData("false", false)]
    [InlineData("null", false)]
    [InlineData("\"\"", false)]
    [InlineData("0", true)]
    [InlineData("[]", true)]
    [InlineData("\"no\"", true)]
    public void JsonPathLite_truthiness(string json, bool expected)
    {
        Assert.Equal(expected, JsonPathLite.IsTruthy(JsonNode.Parse(json)));
    }

    [Fact]
    public void CanonicalJson_orders_keys_and_normalises_numbers()
    {
        // Keys are sorted at every depth, 1.50 becomes 1.5 and 1e2 becomes 100, while é and < stay
        // literal.
        Assert.Equal(
            """{"a":[{"c":"é<","d":100}],"b":1.5,"n":null}""",
            CanonicalJson.Serialize(JsonNode.Parse("""{"n":null,"b":1.50,"a":[{"d":1e2,"c":"é<"}]}""")));
        // Small decimals are written out digit by digit, not in exponent form.
        Assert.Equal("0.0000001", CanonicalJson.FormatNumber(1E-7m));
        // A string of digits is not a number, and 1e400 exceeds the decimal range, so it returns
        // false instead of throwing.
        Assert.False(CanonicalJson.TryGetDecimal(JsonValue.Create("5"), out _));
        Assert.False(CanonicalJson.TryGetDecimal((JsonValue)JsonNode.Parse("1e400")!, out _));
        Assert.True(CanonicalJson.TryGetDecimal(JsonValue.Create(3), out var three) && three == 3m);
    }

    [Fact]
    public void Templates_escape_values_and_refuse_unknown_placeholders()
    {
        var parameters = new Dictionary<string, JsonValue?>
        {
            ["id"] = JsonValue.Create("a/b?c"), ["n"] = JsonValue.Create(1.50m), ["none"] = null, ["s"] = JsonValue.Create("<\"x\">\n"),
        };

        // Traced: "a/b?c" escapes to a%2Fb%3Fc, 1.50 prints as 1.5, {1} stays literal, and the
        // null parameter expands to nothing.
        Assert.Equal("c/a%2Fb%3Fc/1.5/{1}/", ApiConnector.ExpandPath("c/{id}/{n}/{1}/{none}", parameters));
        // Inside quotes the value is JSON-escaped; the unquoted {b} gets a bare true.
        Assert.Equal("""{"s":"<\"x\">\n","b":true}""", ApiConnector.ExpandBody("""{"s":"{s}","b":{b}}""", new Dictionary<string, JsonValue?>(parameters) { ["b"] = JsonValue.Create(true) }));
        Assert.Throws<ConnectorException>(() => ApiConnector.ExpandPath("c/{missing}", parameters));
    }

    [Fact]
    public void DbValueConversion_converts_parameters_by_declared_type()
    {
        // "1.5e2" parses to decimal 150, "TRUE" parses regardless of case, and the number 5
        // becomes the string "5".
        Assert.Equal(150m, DbValueConversion.ToDb(JsonValue.Create("1.5e2"), FieldType.Number));
        Assert.Equal(true, DbValueConversion.ToDb(JsonValue.Create("TRUE"), FieldType.Boolean));
        Assert.Equal("5", DbValueConversion.ToDb(JsonValue.Create(5), FieldType.String));
        var date = DbValueConversion.ToDb(JsonValue.Create("2026-01-02"), FieldType.Date);
        Assert.Equal((new DateOnly(2026, 1, 2), DbType.Date), (date, DbValueConversion.ToDbType(FieldType.Date, date)));
        // A timestamp with an offset is converted to UTC, so 10:00+02:00 becomes 08:00Z, typed
        // DbType.DateTime.
        var time = DbValueConversion.ToDb(JsonValue.Create("2026-01-02T10:00:00+02:00"), FieldType.Date);
        Assert.Equal((new DateTime(2026, 1, 2, 8, 0, 0, DateTimeKind.Utc), DbType.DateTime), (time, DbValueConversion.ToDbType(FieldType.Date, time)));
        Assert.Equal(DBNull.Value, DbValueConversion.ToDb(null!, FieldType.Number));
        // "yes" is not a Boolean, and the month-first date is refused; both throw
        // ConnectorException.
        Assert.Throws<ConnectorException>(() => DbValueConversion.ToDb(JsonValue.Create("yes"), FieldType.Boolean));
        Assert.Throws<ConnectorException>(() => DbValueConversion.ToDb(JsonValue.Create("12/13/2026"), FieldType.Date));
    }

    [Fact]
    public void DbValueConversion_converts_cells_to_rule_values()
    {
        Assert.Null(DbValueConversion.FromDb(DBNull.Value, FieldType.String));
        // A DateTime with no kind is written with a Z suffix.
        Assert.Equal("2026-01-02T08:30:00Z", DbValueConversion.FromDb(new DateTime(2026, 1, 2, 8, 30, 0), FieldType.Date).ToJsonString().Trim('"'));
        Assert.Equal("2026-01-02", DbValueConversion.FromDb(new DateOnly(2026, 1, 2), FieldType.Date).ToJsonString().Trim('"'));
        Assert.Equal("7", DbValueConversion.FromDb(7L, FieldType.Number).ToJsonString());
        Assert.Equal("""{"a":[1]}""", DbValueConversion.FromDb("""{"a":[1]}""", FieldType.Object).ToJsonString());
        // Reading a bad Boolean cell throws FormatException, unlike the ConnectorException thrown
        // on the parameter side.
        Assert.Throws<FormatException>(() => DbValueConversion.FromDb("yes", FieldType.Boolean));
    }
}
