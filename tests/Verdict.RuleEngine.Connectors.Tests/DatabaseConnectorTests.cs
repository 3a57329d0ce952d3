/*
 * Runs DatabaseConnector end to end against a live PostgreSQL, reached through
 * VERDICT_TEST_POSTGRES or a local default. Each test builds one "lookup" operation through Run,
 * which has four typed parameters and four typed outputs, and calls it with the values from
 * Values. The test then checks the ConnectorResult's success flag, status, attempts, outputs or
 * error text. The cases cover mapping the first row, a query that returns no row, statements
 * refused before or while they run, and failures that come back as results instead of exceptions.
 */
using System.Text.Json.Nodes;
using Npgsql;
using Verdict.RuleEngine.Connectors.Db;

namespace Verdict.RuleEngine.Connectors.Tests;

/// <summary>Runs on the PostgreSQL that scripts/test.sh starts; fails when it cannot be reached.</summary>
public class DatabaseConnectorTests
{
    /// <summary>
    /// When the environment variable is set it wins; otherwise the local default connection string
    /// is used.
    /// </summary>
    private static readonly string ConnectionString = Environment.GetEnvironmentVariable("VERDICT_TEST_POSTGRES")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=verdict;Database=postgres";

    private static readonly ConnectorField[] Parameters =
    [
        new("name", FieldType.String), new("amount", FieldType.Number), new("vip", FieldType.Boolean), new("day", FieldType.Date),
    ];

    /// <summary>
    /// Wraps the SQL in a Postgres connector definition with id "ledger" and one operation, then
    /// calls "lookup". timeoutMs stays null unless a test passes one.
    /// </summary>
    private static Task<ConnectorResult> Run(string sql, (string Name, JsonValue? Value)[] parameters, int? timeoutMs = null)
    {
        var op = new DbOperation
        {
            Name = "lookup",
            CommandText = sql,
            Parameters = Parameters,
            TimeoutMs = timeoutMs,
            Outputs = [new("label", FieldType.String), new("total", FieldType.Number), new("vip", FieldType.Boolean), new("due", FieldType.Date)],
        };
        var definition = new ConnectorDefinition { Id = "ledger", Kind = ConnectorKind.Database, Engine = "postgres", Operations = [op] };
        return new DatabaseConnector(definition, new("ledger", 1), ConnectionString).Call("lookup", parameters);
    }

    /// <summary>
    /// Gives every declared parameter a value. The date is an ISO string, so the connector has to
    /// convert it to a date.
    /// </summary>
    private static (string, JsonValue?)[] Values(string day = "2026-12-13") =>
        [("name", JsonValue.Create("Ann")), ("amount", JsonValue.Create(12.5m)), ("vip", JsonValue.Create(true)), ("day", JsonValue.Create(day))];

    [Fact]
    public async Task Select_maps_the_first_row_into_typed_outputs()
    {
        // With amount 12.5, vip true and day 2026-12-13, the expected outputs are total 25.0, vip
        // false and due 2026-12-14.
        var result = await Run(
            "SELECT 'Dear ' || @name AS label, @amount * 2 AS total, NOT @vip AS vip, @day + 1 AS due, @name IS NULL AS ignored",
            Values());

        Assert.Equal((true, "ok", 1), (result.Success, result.Status, result.Attempts));
        // Only the declared outputs appear, in their declared order; the extra "ignored" column is
        // dropped.
        Assert.Equal("""{"label":"Dear Ann","total":25.0,"vip":false,"due":"2026-12-14"}""", result.Outputs.ToJsonString());
    }

    [Fact]
    public async Task No_row_is_a_miss()
    {
        // @amount is 12.5, so the WHERE clause filters out the only row.
        var result = await Run("SELECT 'x' AS label WHERE @amount < 0", Values());

        // No row still counts as success, with status "hit-false". Every output is null except the
        // Boolean vip, which comes back false.
        Assert.Equal((true, "hit-false", """{"label":null,"total":null,"vip":false,"due":null}"""), (result.Success, result.Status, result.Outputs.ToJsonString()));
    }

    [Fact]
    public async Task Refused_statements_and_hidden_writes_fail()
    {
        // The sequence is made over a plain connection outside the connector, so the later nextval
        // query has something to call. IF NOT EXISTS lets the test run again without failing.
        await using (var plain = new NpgsqlConnection(ConnectionString))
        {
            await plain.OpenAsync();
            await using var create = new NpgsqlCommand("CREATE SEQUENCE IF NOT EXISTS verdict_test_seq", plain);
            await create.ExecuteNonQueryAsync();
        }

        var refused = await Run("DELETE FROM pg_class", Values());
        // This is a plain SELECT whose function writes, so its error is expected to name read-only
        // access rather than a refused keyword.
        var hidden = await Run("SELECT nextval('verdict_test_seq') AS total", Values());
        // Both queries hide a second statement after a quote character inside an E'' literal or a
        // $$ literal; each is expected to be refused for its separators.
        var escaped = await Run("SELECT E'\\'' AS label; SELECT 2", Values());
        var dollar = await Run("SELECT $$'$$ AS label; SELECT 2 --'", Values());

        Assert.Equal((false, "error"), (refused.Success, refused.Status));
        Assert.Contains("DELETE", refused.Error);
        Assert.Equal((false, "error"), (hidden.Success, hidden.Status));
        Assert.Contains("read-only", hidden.Error);
        Assert.All(new[] { escaped, dollar }, r => Assert.Contains("separators", r.Error));
    }

    [Fact]
    public async Task Missing_parameter_and_timeout_fail_without_throwing()
    {
        // [..3] drops "day" entirely, so a declared parameter has no value.
        var missing = await Run("SELECT @name AS label", Values()[..3]);
        // Here day is present but null; it is expected to reach SQL as NULL, so @day IS NULL
        // yields true.
        var nulled = await Run("SELECT @day IS NULL AS vip", [.. Values()[..3], ("day", null)]);
        // pg_sleep(5) runs past the 200 ms timeout and should end with status "timeout", not an
        // exception.
        var slow = await Run("SELECT pg_sleep(5) AS label", Values(), timeoutMs: 200);

        Assert.Equal((false, "error"), (missing.Success, missing.Status));
        Assert.Contains("'day'", missing.Error);
        Assert.Equal("true", nulled.Outputs["vip"]!.ToJsonString());
        Assert.Equal((false, "timeout"), (slow.Success, slow.Status));
    }
}
