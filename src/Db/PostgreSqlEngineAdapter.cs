/*
 * Creates PostgreSQL connections whose transactions default to read-only, applies the same default
 * again on an open session, and builds command parameters from JSON values. The parameter's value
 * and DbType both come from DbValueConversion.
 */
using System.Data.Common;
using Npgsql;
using Verdict.RuleEngine.Abstractions;

namespace Verdict.RuleEngine.Connectors.Db;

public sealed class PostgreSqlEngineAdapter : IDbEngineAdapter
{
    public const string Token = "postgresql";

    public string Engine => Token;

    public DbConnection CreateReadOnlyConnection(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        // Adds the startup option and keeps any existing Options. For example, "-c
        // search_path=app" becomes "-c search_path=app -c default_transaction_read_only=on".
        builder.Options = string.IsNullOrWhiteSpace(builder.Options)
            ? "-c default_transaction_read_only=on"
            : builder.Options + " -c default_transaction_read_only=on";
        return new NpgsqlConnection(builder.ConnectionString);
    }

    public async Task PrepareSessionAsync(DbConnection connection, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(connection);

        await using DbCommand cmd = connection.CreateCommand();
        // Sets read-only as the default at session level, so it covers transactions started after
        // this command. The connection must already be open to run it.
        cmd.CommandText = "SET default_transaction_read_only = on";
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public DbParameter CreateParameter(DbCommand command, string name, System.Text.Json.Nodes.JsonValue value, FieldType type)
    {
        ArgumentNullException.ThrowIfNull(command);

        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = DbValueConversion.ToDb(value, type);
        // Runs after Value is set, because ToDbType uses the converted value as well as the field
        // type.
        parameter.DbType = DbValueConversion.ToDbType(type, parameter.Value);
        return parameter;
    }
}
