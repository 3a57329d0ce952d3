using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;

namespace Verdict.RuleEngine.Connectors.Db;

/// <summary>
/// The read-only SQL connector: one validated SELECT per operation, run on a read-only session
/// through the definition's engine adapter, its first row mapped onto the declared outputs.
/// Never references a vendor type.
/// </summary>
public sealed class DatabaseConnector : IConnector
{
    /// <summary>Time for the open, the session statements and the command when the operation declares none.</summary>
    public const int DefaultTimeoutMs = 5000;

    private readonly ConnectorDefinition _definition;
    private readonly ConnectorRef _ref;
    private readonly string _connectionString;
    private readonly DbEngineAdapterRegistry _adapters;

    public DatabaseConnector(ConnectorDefinition definition, ConnectorRef @ref, string connectionString, DbEngineAdapterRegistry? adapters = null)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _ref = @ref;
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        _adapters = adapters ?? DbEngineAdapterRegistry.Default;
    }

    /// <inheritdoc />
    public ConnectorKind Kind => ConnectorKind.Database;

    /// <inheritdoc />
    public async Task<ConnectorResult> InvokeAsync(
        string operation,
        IReadOnlyDictionary<string, JsonValue?> parameters,
        ConnectorInvocationContext ctx,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(ctx);
        if (_definition.FindOperation(operation) is not DbOperation op)
        {
            return new ConnectorResult { Status = "error", Error = $"Connector '{_definition.Id}' has no DB operation '{operation}'." };
        }

        var timeoutMs = op.TimeoutMs is > 0 ? op.TimeoutMs.Value : DefaultTimeoutMs;
        // One token times the open, the session statements and the command together.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(timeoutMs);
        try
        {
            var adapter = _adapters.Get(_definition.Engine!);
            SelectOnlyValidator.EnsureValid(op.CommandText, op.Parameters.Select(p => p.Name), adapter.Engine == PostgreSqlEngineAdapter.Token);
            await using var connection = adapter.CreateReadOnlyConnection(_connectionString);
            await connection.OpenAsync(timeout.Token).ConfigureAwait(false);
            await adapter.PrepareSessionAsync(connection, timeout.Token).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.CommandText = op.CommandText;
            // No provider timeout of its own: the token above is the one limit.
            command.CommandTimeout = 0;
            foreach (var declared in op.Parameters)
            {
                if (!parameters.TryGetValue(declared.Name, out var value))
                {
                    throw new ConnectorException($"Operation '{op.Name}' of {_ref} needs parameter '{declared.Name}'.");
                }

                command.Parameters.Add(adapter.CreateParameter(command, declared.Name, value!, declared.Type));
            }

            await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, timeout.Token).ConfigureAwait(false);
            var outputs = ConnectorResult.NullOutputs(op);
            if (!await reader.ReadAsync(timeout.Token).ConfigureAwait(false))
            {
                // No row is a miss, reported as the API connector's "unknown" mapping does.
                foreach (var output in op.Outputs.Where(o => o.Type == FieldType.Boolean))
                {
                    outputs[output.Name] = false;
                }

                return ConnectorResult.Ok(outputs, "hit-false", 1);
            }

            // Columns that no output declares are skipped; a declared output with no column stays null.
            var declaredOutputs = op.Outputs.ToDictionary(o => o.Name, StringComparer.Ordinal);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (declaredOutputs.TryGetValue(reader.GetName(i), out var output))
                {
                    outputs[output.Name] = DbValueConversion.FromDb(reader.GetValue(i), output.Type);
                }
            }

            return ConnectorResult.Ok(outputs, "ok", 1);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return ConnectorResult.Failed(op, $"Query timed out after {timeoutMs} ms.", "timeout", 1);
        }
        catch (Exception ex) when (ex is DbException or ConnectorException or FormatException or InvalidCastException or OverflowException or JsonException)
        {
            return ConnectorResult.Failed(op, ex.Message, "error", 1);
        }
    }
}
