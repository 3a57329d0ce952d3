using System.Collections.Concurrent;
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;
using Polly.Timeout;

namespace Verdict.RuleEngine.Connectors.Api;

/// <summary>
/// The Polly strategy registry for API connector calls: retry with exponential backoff,
/// a circuit breaker when the operation declares one, and a per-attempt timeout.
/// Strategies are cached per connector ref + operation + target so breaker state survives
/// across calls.
/// </summary>
public sealed class ApiResiliencePipelines
{
    /// <summary>Per-attempt timeout when the operation declares none.</summary>
    public const int DefaultTimeoutMs = 5000;

    /// <summary>
    /// Keyed by "ref/operation base URL", so each operation keeps its own breaker state across calls
    /// and across connector instances that share this registry, and a failing test target does not
    /// open the breaker of production.
    /// </summary>
    private readonly ConcurrentDictionary<string, ResiliencePipeline<ApiExchange>> _pipelines =
        new(StringComparer.Ordinal);
    private readonly TimeProvider _time;

    public ApiResiliencePipelines(TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>True when an exchange is worth retrying: a 5xx, a 408 or a 429.</summary>
    public static bool IsTransient(ApiExchange? exchange) =>
        exchange is not null && (exchange.StatusCode >= 500 || exchange.StatusCode is 408 or 429);

    /// <summary>Gets (or builds) the pipeline for a connector operation.</summary>
    public ResiliencePipeline<ApiExchange> Get(ConnectorRef @ref, ApiOperation op, ApiTarget target)
    {
        ArgumentNullException.ThrowIfNull(op);
        ArgumentNullException.ThrowIfNull(target);
        // The pipeline is built once per key; later changes to the operation's policy are ignored
        // until Reset.
        return _pipelines.GetOrAdd($"{@ref}/{op.Name} {target.BaseUrl}", _ => Build(op));
    }

    /// <summary>Drops every cached pipeline.</summary>
    public void Reset() => _pipelines.Clear();

    private ResiliencePipeline<ApiExchange> Build(ApiOperation op)
    {
        var builder = new ResiliencePipelineBuilder<ApiExchange> { TimeProvider = _time };

        if (op.RetryPolicy is { Count: > 0 } retry)
        {
            // Polly doubles the delay each time, so BackoffMs 200 gives waits of 200, 400 and 800
            // ms for three retries.
            builder.AddRetry(new RetryStrategyOptions<ApiExchange>
            {
                MaxRetryAttempts = retry.Count,
                Delay = TimeSpan.FromMilliseconds(Math.Max(0, retry.BackoffMs)),
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = false,
                ShouldHandle = args => ValueTask.FromResult(ShouldHandle(args.Outcome)),
            });
        }

        if (op.CircuitBreaker is { Failures: > 0 } breaker)
        {
            // A ratio of 1.0 means every handled outcome in the window must fail; for example,
            // Failures 3 needs at least 3 calls, all failing.
            builder.AddCircuitBreaker(new CircuitBreakerStrategyOptions<ApiExchange>
            {
                FailureRatio = 1.0,
                MinimumThroughput = Math.Max(2, breaker.Failures),
                SamplingDuration = TimeSpan.FromSeconds(Math.Max(1, breaker.WindowSec)),
                BreakDuration = TimeSpan.FromSeconds(Math.Max(1, breaker.OpenSec)),
                ShouldHandle = args => ValueTask.FromResult(ShouldHandle(args.Outcome)),
            });
        }

        // The timeout is added last, so it is the innermost strategy and limits each attempt
        // rather than the whole retry sequence.
        builder.AddTimeout(TimeSpan.FromMilliseconds(op.TimeoutMs is > 0 ? op.TimeoutMs.Value : DefaultTimeoutMs));
        return builder.Build();
    }

    private static bool ShouldHandle(Outcome<ApiExchange> outcome)
    {
        // A TimeoutRejectedException from the inner per-attempt timeout counts as a failure, so
        // timed-out attempts are retried and recorded by the breaker.
        if (outcome.Exception is HttpRequestException or TimeoutRejectedException)
        {
            return true;
        }

        return outcome.Result is { } exchange && IsTransient(exchange);
    }
}
