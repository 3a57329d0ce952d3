using System.Data.Common;
using Microsoft.Data.SqlClient;
using Verdict.RuleEngine.Abstractions;

namespace Verdict.RuleEngine.Connectors.Db;

/// <summary>
/// SQL Server: it has no read-only session switch, so the connection asks for a read-only
/// replica through ApplicationIntent, and the validator stays the guard against writes.
/// </summary>
public sealed class SqlServerEngineAdapter : IDbEngineAdapter
{
    public const string Token = "sqlserver";

    public string Engine => Token;

    public DbConnection CreateReadOnlyConnection(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString)
        {
            ApplicationIntent = ApplicationIntent.ReadOnly,
        };
        return new SqlConnection(builder.ConnectionString);
    }

    public async Task PrepareSessionAsync(DbConnection connection, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // No row counts back, and any error ends the whole batch.
        await using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = "SET NOCOUNT ON; SET XACT_ABORT ON";
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public DbParameter CreateParameter(DbCommand command, string name, System.Text.Json.Nodes.JsonValue value, FieldType type)
    {
        ArgumentNullException.ThrowIfNull(command);

        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = DbValueConversion.ToDb(value, type);
        parameter.DbType = DbValueConversion.ToDbType(type, parameter.Value);
        return parameter;
    }
}
