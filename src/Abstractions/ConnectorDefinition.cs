using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>A connector's stored definition: its targets and its operations.</summary>
public sealed class ConnectorDefinition
{
    public required string Id { get; init; }

    public ConnectorKind Kind { get; init; }

    public JsonObject? ProdTarget { get; init; }

    public JsonObject? TestTarget { get; init; }

    /// <summary>The DB engine name, for a database connector.</summary>
    public string? Engine { get; init; }

    public IReadOnlyList<ConnectorOperation> Operations { get; init; } = [];

    public ConnectorOperation? FindOperation(string name) =>
        Operations.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.Ordinal));
}

/// <summary>One named operation of a connector and the outputs it declares.</summary>
public abstract class ConnectorOperation
{
    public required string Name { get; init; }

    public IReadOnlyList<ConnectorField> Outputs { get; init; } = [];

    public int? TimeoutMs { get; init; }
}

/// <summary>A declared output or parameter and its type.</summary>
public sealed record ConnectorField(string Name, FieldType Type);

/// <summary>The value types of connector fields.</summary>
public enum FieldType
{
    String,
    Number,
    Boolean,
    Date,
    Object,
    List,
}

/// <summary>An HTTP JSON operation.</summary>
public sealed class ApiOperation : ConnectorOperation
{
    public required string Method { get; init; }

    public required string PathTemplate { get; init; }

    public IReadOnlyDictionary<string, string>? Headers { get; init; }

    public string? BodyTemplate { get; init; }

    public ApiAuthConfig? Auth { get; init; }

    public IReadOnlyList<ErrorMapping>? ErrorMap { get; init; }

    public IReadOnlyList<ResponseMapping> ResponseMap { get; init; } = [];

    public RetryPolicy? RetryPolicy { get; init; }

    public CircuitBreakerPolicy? CircuitBreaker { get; init; }
}

/// <summary>An embedded read-only SQL operation.</summary>
public sealed class DbOperation : ConnectorOperation
{
    public required string CommandText { get; init; }

    /// <summary>The declared parameters, named without '@'.</summary>
    public IReadOnlyList<ConnectorField> Parameters { get; init; } = [];
}

/// <summary>Retries of a transient failure, the first after BackoffMs, each later one doubled.</summary>
public sealed record RetryPolicy(int Count, int BackoffMs);

/// <summary>Opens for OpenSec after Failures failed calls within WindowSec.</summary>
public sealed record CircuitBreakerPolicy(int Failures, int WindowSec, int OpenSec);

/// <summary>An error-map entry: a status or a truthy JSON path selects the action.</summary>
public sealed record ErrorMapping(int? WhenStatus, string? WhenPath, ErrorAction Then);

/// <summary>Maps the JSON path of a response onto a declared output.</summary>
public sealed record ResponseMapping(string Output, string Path);

/// <summary>What a matched error mapping does to the result.</summary>
public enum ErrorAction
{
    Deny,
    Unknown,
    Flag,
}

/// <summary>How an API operation authenticates; secret fields may hold <c>secret:NAME</c>.</summary>
public sealed class ApiAuthConfig
{
    public ApiAuthType Type { get; init; }

    public string? HeaderName { get; init; }

    public string? Secret { get; init; }

    public string? ClientId { get; init; }

    public string? ClientSecret { get; init; }

    public string? TokenUrl { get; init; }

    public string? Scope { get; init; }
}

/// <summary>The supported API auth kinds.</summary>
public enum ApiAuthType
{
    None,
    ApiKeyHeader,
    Bearer,
    Basic,
    OAuth2ClientCredentials,
}
