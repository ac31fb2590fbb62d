namespace SymeVel.Core.Branding;

/// <summary>app.json des Firmenzentrale-Live-Feeds: version, pack URL, SHA-256 and size of the pack.</summary>
public sealed record CompanyThemeFeed(int Version, string PackUrl, string Sha256, long Size);

/// <summary>Immutable view of a local company theme.</summary>
public sealed class CompanyThemeData
{
    public int Version { get; init; }
    public string CompanyId { get; init; } = "";
    public string CompanyName { get; init; } = "";
    /// <summary>
    /// Defaults to an empty map, so readers need no null check unless an initializer supplies null.
    /// </summary>
    public IReadOnlyDictionary<string, uint> Colors { get; init; } = new Dictionary<string, uint>();
}
