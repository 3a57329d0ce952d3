using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>A connector the rule engine calls to fetch facts for one operation.</summary>
public interface IConnector
{
    ConnectorKind Kind { get; }

    Task<ConnectorResult> InvokeAsync(
        string operation,
        IReadOnlyDictionary<string, JsonValue?> parameters,
        ConnectorInvocationContext ctx,
        CancellationToken ct);
}

/// <summary>Builds connectors of one kind from stored version records.</summary>
public interface IConnectorFactory
{
    ConnectorKind Kind { get; }

    IConnector Create(ConnectorVersionRecord record, ExecutionMode mode);
}

/// <summary>Where connector versions are stored; the library's caller hands its own in.</summary>
public interface IConnectorDefinitionStore
{
    Task<ConnectorVersionRecord?> GetAsync(ConnectorRef @ref, CancellationToken ct);
}

/// <summary>The kinds of connector.</summary>
public enum ConnectorKind
{
    Api,
    Database,
}

/// <summary>Whether a run may reach production targets.</summary>
public enum ExecutionMode
{
    Production,
    Sandbox,
}

/// <summary>One version of one connector; its text names HTTP clients and pipeline keys.</summary>
public readonly record struct ConnectorRef(string ConnectorId, int Version)
{
    public override string ToString() => $"{ConnectorId}@{Version}";
}

/// <summary>A stored connector version: its reference and its definition.</summary>
public sealed record ConnectorVersionRecord(ConnectorRef Ref, ConnectorDefinition Definition);

/// <summary>The rule run a connector call belongs to.</summary>
public sealed class ConnectorInvocationContext
{
}
