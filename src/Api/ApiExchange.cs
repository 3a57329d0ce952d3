namespace Verdict.RuleEngine.Connectors.Api;

/// <summary>One completed request/response exchange with an API endpoint.</summary>
public sealed record ApiExchange(
    int StatusCode,
    string Body,
    string ContentType,
    string RequestUri);
