using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Connectors;

/// <summary>
/// The connector a sandbox run gets. It hands each call to the connector bound to the test
/// target; without one it fails the call, so a sandbox run never reaches production.
/// </summary>
public sealed class SandboxConnector : IConnector
{
    private readonly IConnectorDefinitionStore _store;
    private readonly ConnectorRef _ref;
    private readonly IConnector? _testConnector;

    public SandboxConnector(IConnectorDefinitionStore store, ConnectorRef @ref, ConnectorKind kind, IConnector? testConnector)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _ref = @ref;
        Kind = kind;
        _testConnector = testConnector;
    }

    /// <inheritdoc />
    public ConnectorKind Kind { get; }

    /// <inheritdoc />
    public async Task<ConnectorResult> InvokeAsync(
        string operation,
        IReadOnlyDictionary<string, JsonValue?> parameters,
        ConnectorInvocationContext ctx,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(ctx);
        if (_testConnector is not null)
        {
            return await _testConnector.InvokeAsync(operation, parameters, ctx, ct).ConfigureAwait(false);
        }

        // The stored record is read only to fail with the operation's declared outputs.
        var record = await _store.GetAsync(_ref, ct).ConfigureAwait(false);
        if (record?.Definition.FindOperation(operation) is not { } op)
        {
            return new ConnectorResult { Status = "error", Error = $"Connector '{_ref.ConnectorId}' has no operation '{operation}'." };
        }

        return ConnectorResult.Failed(op, $"Connector {_ref} has no test target; a sandbox run does not call production.", "error", 0);
    }
}
