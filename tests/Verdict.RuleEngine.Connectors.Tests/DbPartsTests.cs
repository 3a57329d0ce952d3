/*
 * Unit-tests the database parts that need no server. These are SelectOnlyValidator's rule of one
 * read-only SELECT that uses only declared parameters, DbEngineAdapterRegistry's engine aliases,
 * and the SQL Server adapter's connection and parameter creation. Each case checks a returned
 * value or an expected ConnectorException.
 */
using System.Data;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Verdict.RuleEngine.Connectors.Db;

namespace Verdict.RuleEngine.Connectors.Tests;

public class DbPartsTests
{
    [Theory]
    [InlineData("SELECT @id AS id", true)]
    [InlineData("WITH t AS (SELECT 1 AS n) SELECT n, settings FROM t WHERE n = @id", true)]
    [InlineData("SELECT 'a; DROP x' AS s, \"delete\" -- ; update\n FROM t", true)]
    [InlineData("SELECT 1; SELECT 2", false)]
    [InlineData("DELETE FROM t", false)]
    [InlineData("SELECT * INTO t2 FROM t", false)]
    [InlineData("WITH d AS (DELETE FROM t RETURNING *) SELECT * FROM d", false)]
    [InlineData("SELECT @other", false)]
    [InlineData("SELECT @@version", false)]
    [InlineData("SELECT sp_helptext(1)", false)]
    [InlineData("/* SELECT */", false)]
    [InlineData(" ", false)]
    public void Validator_accepts_one_read_only_select_with_declared_parameters(string sql, bool valid)
    {
        // Only "id" is declared, so @id passes and @other fails.
        Assert.Equal(valid, SelectOnlyValidator.Validate(sql, ["id"]).IsValid);
        if (!valid)
        {
            // EnsureValid is expected to throw for every case that Validate rejects.
            Assert.Throws<ConnectorException>(() => SelectOnlyValidator.EnsureValid(sql, ["id"]));
        }
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace, as " PG " and "SqlServer" show.
    /// </summary>
    [Theory]
    [InlineData("postgres", "postgresql")]
    [InlineData(" PG ", "postgresql")]
    [InlineData("npgsql", "postgresql")]
    [InlineData("mssql", "sqlserver")]
    [InlineData("sql", "sqlserver")]
    [InlineData("SqlServer", "sqlserver")]
    public void Registry_maps_aliases_to_engines(string name, string engine)
    {
        Assert.Equal(engine, DbEngineAdapterRegistry.Default.Get(name).Engine);
    }

    [Fact]
    public void Registry_refuses_an_unknown_engine()
    {
        Assert.Throws<ConnectorException>(() => DbEngineAdapterRegistry.Default.Get("oracle"));
        // A null name is refused with the same ConnectorException, not a null-reference error.
        Assert.Throws<ConnectorException>(() => DbEngineAdapterRegistry.Default.Get(null!));
    }

    [Fact]
    public void SqlServer_adapter_asks_for_read_only_intent_and_types_parameters()
    {
        var adapter = DbEngineAdapterRegistry.Default.Get("mssql");

        // db.invalid is never contacted: the connection is expected to stay closed, so creating it
        // must not open it.
        using var connection = adapter.CreateReadOnlyConnection("Server=db.invalid;Database=facts;Encrypt=false");
        using var command = connection.CreateCommand();
        // The string "12.50" declared as Number is expected to become decimal 12.50 with
        // DbType.Decimal.
        var amount = adapter.CreateParameter(command, "amount", JsonValue.Create("12.50"), FieldType.Number);
        // A null value is expected to become DBNull.Value.
        var missing = adapter.CreateParameter(command, "day", null!, FieldType.Date);

        Assert.Equal(ConnectionState.Closed, connection.State);
        Assert.Equal(ApplicationIntent.ReadOnly, new SqlConnectionStringBuilder(connection.ConnectionString).ApplicationIntent);
        Assert.Equal(("amount", 12.50m, DbType.Decimal), (amount.ParameterName, amount.Value, amount.DbType));
        Assert.Equal(DBNull.Value, missing.Value);
    }
}
