namespace Verdict.RuleEngine.Abstractions;

/// <summary>Resolves a secret by name; null when it is not known.</summary>
public interface ISecretResolver
{
    ValueTask<string?> ResolveAsync(string name, CancellationToken ct);
}

/// <summary>Knows no secrets: every name resolves to null.</summary>
public sealed class NullSecretResolver : ISecretResolver
{
    public static NullSecretResolver Instance { get; } = new();

    public ValueTask<string?> ResolveAsync(string name, CancellationToken ct) => ValueTask.FromResult<string?>(null);
}

/// <summary>Configuration values of the form <c>secret:NAME</c> name a secret instead of holding it.</summary>
public static class SecretReference
{
    public const string Prefix = "secret:";

    /// <summary>Resolves a <c>secret:NAME</c> value; any other value, null included, comes back as it is.</summary>
    public static ValueTask<string?> ResolveIfReferenceAsync(ISecretResolver resolver, string? value, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        return value is not null && value.StartsWith(Prefix, StringComparison.Ordinal)
            ? resolver.ResolveAsync(value[Prefix.Length..], ct)
            : ValueTask.FromResult(value);
    }
}
