using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>The outcome of one connector call: typed outputs and a status.</summary>
public sealed class ConnectorResult
{
    public bool Success { get; init; }

    public JsonObject Outputs { get; init; } = new();

    public string Status { get; init; } = "ok";

    public string? Error { get; init; }

    public int Attempts { get; init; }

    /// <summary>Makes the rule run flag its decision whatever the rules say.</summary>
    public bool ForceFlag { get; init; }

    public JsonNode? ResponseSummary { get; init; }

    /// <summary>Every declared output of the operation, set to null.</summary>
    public static JsonObject NullOutputs(ConnectorOperation op)
    {
        ArgumentNullException.ThrowIfNull(op);
        var outputs = new JsonObject();
        foreach (var output in op.Outputs)
        {
            outputs[output.Name] = null;
        }

        return outputs;
    }

    public static ConnectorResult Failed(ConnectorOperation op, string error, string status, int attempts) => new()
    {
        Success = false,
        Outputs = NullOutputs(op),
        Status = status,
        Error = error,
        Attempts = attempts,
    };

    public static ConnectorResult Ok(JsonObject outputs, string status, int attempts) => new()
    {
        Success = true,
        Outputs = outputs,
        Status = status,
        Attempts = attempts,
    };
}

/// <summary>A connector's configuration or call cannot go on.</summary>
public sealed class ConnectorException : Exception
{
    public ConnectorException(string message)
        : base(message)
    {
    }

    public ConnectorException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
