namespace Verdict.RuleEngine.Connectors.Api;

/// <summary>One completed request/response exchange with an API endpoint.</summary>
public sealed record ApiExchange(
    int StatusCode,
    string Body,
    string ContentType,
    string RequestUri);

/// <summary>The exchange, a classified <see cref="ConnectorResult"/>, and the
/// wall-clock time the call took.</summary>
public sealed record ApiProbe(
    ApiExchange Exchange,
    ConnectorResult Result,
    double ElapsedMs);
