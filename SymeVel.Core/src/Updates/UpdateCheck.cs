using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace SymeVel.Core.Updates;

/// <summary>Ergebnis einer Update-Prüfung. Null, wenn keine neuere Version verfügbar ist.</summary>
public sealed record UpdateOffer(
    string Version,
    string Commit,
    string Label,
    string DownloadUrl,
    string Sha256,
    long Size,
    System.DateTimeOffset? BuiltAt);

/// <summary>
/// Prüft anhand des Manifests, ob für das <b>eigene</b> Programm eine neuere Fassung bereitsteht:
/// <code>{ "programs": [ { "name", "version", "commit", "version_label", "built_at",
///   "files": { "exe": {"archive_url"|"url","size","sha256"}, … } } ] }</code>
/// <para>
/// Gesucht wird der eigene Eintrag, ersatzweise der unter dem früheren Programmnamen. Fehlt
/// der <c>files</c>-Abschnitt für die Plattform, gibt es <b>kein</b> Angebot.
/// </para>
/// <para>
/// An der lokalen Fassung kann nach <c>+</c> der Quell-Commit hängen
/// (<c>1.4.2.0+e7cd2b8.dirty</c>). Bei gleicher Version ist nur ein Build aus einem
/// <b>anderen</b> Commit ein Angebot.
/// </para></summary>
public static class UpdateCheck
{
    /// <summary>
    /// The manifest is fetched from here unless a caller supplies another address.
    /// </summary>
    public const string DefaultUrl = "https://downloads.example/download/latest.json";
    public const string ProgramName = "SymeVel";
    public const string LegacyProgramName = "PeldevioPDF";

    /// <summary>
    /// Checks the main program entry against the "exe" file.
    /// </summary>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion) =>
        Evaluate(latestJson, localInformationalVersion, ProgramName, "exe");

    /// <summary>
    /// Bewertet das Manifest: ein Angebot gibt es, wenn die Version neuer ist oder bei gleicher
    /// Version der Commit abweicht. Download nur über HTTPS und mit SHA-256.
    /// </summary>
    public static UpdateOffer? Evaluate(
        string latestJson,
        string localInformationalVersion,
        string programName,
        string fileKey)
    {
        // Malformed JSON throws here rather than returning null.
        using var doc = JsonDocument.Parse(latestJson);
        // The legacy entry is only tried when no entry exists under the current name.
        var entry = FindProgram(doc.RootElement, programName)
            ?? FindProgram(doc.RootElement, LegacyEntry(programName));
        if (entry is not { } program)
            return null;
        var version = Str(program, "version");
        var commit = Str(program, "commit");
        // Without a version or without a file entry for the platform key there is no offer, even
        // if everything else matches.
        if (version.Length == 0
            || !program.TryGetProperty("files", out var files)
            || !files.TryGetProperty(fileKey, out var file))
            return null;

        // A SHA-256 digest in hex is 64 characters; it is lowercased so the offer always carries
        // lowercase hex.
        var sha = Str(file, "sha256").ToLowerInvariant();
        // "archive_url" takes precedence; "url" is only read when it is absent or empty.
        var url = Str(file, "archive_url");
        if (url.Length == 0)
            url = Str(file, "url");
        // Any URL that is not absolute https rejects the whole entry.
        if (sha.Length != 64 || !System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri) || uri.Scheme != System.Uri.UriSchemeHttps)
            return null;

        var (localVersion, localCommit) = SplitInformational(localInformationalVersion);
        var compare = CompareVersions(version, localVersion);
        // The prefix test in both directions treats short and full hashes of one commit as equal.
        // For example, remote "e7cd2b8" and local "e7cd2b8.dirty" do not differ. An empty commit
        // on either side never counts as different.
        var shaDiffers = localCommit.Length > 0
            && commit.Length > 0
            && !commit.StartsWith(localCommit, System.StringComparison.OrdinalIgnoreCase)
            && !localCommit.StartsWith(commit, System.StringComparison.OrdinalIgnoreCase);
        // An older remote version is never offered. An equal one is offered only when the commits
        // differ.
        if (!(compare > 0 || (compare == 0 && shaDiffers)))
            return null;

        // A missing or non-integer size becomes 0.
        long size = file.TryGetProperty("size", out var n) && n.TryGetInt64(out var v) ? v : 0;
        // An unparseable or missing build time becomes null.
        System.DateTimeOffset? builtAt = System.DateTimeOffset.TryParse(Str(program, "built_at"), out var t) ? t : null;
        var label = Str(program, "version_label");
        if (label.Length == 0) label = version;
        // Only same-version offers get the commit in the label, and commit[..7] needs at least 7
        // characters.
        if (compare == 0 && commit.Length >= 7)
        {
            var remote = SourceCommit(commit);
            var local = SourceCommit(localCommit);
            // Same source commit but different suffix (e.g. remote "e7cd2b8.icons", local
            // "e7cd2b8.dirty") yields the "neue Icons" label.
            label = remote!.Length >= 7 && string.Equals(remote, local, System.StringComparison.OrdinalIgnoreCase)
                ? version + " (" + commit[..7] + ", neue Icons)"
                : version + " (" + commit[..7] + ")";
        }
        return new UpdateOffer(version, commit, label, url, sha, size, builtAt);
    }

    /// <summary>
    /// Swaps only the leading program name: "SymeVelX" becomes "PeldevioPDFX". Other names come back
    /// unchanged, so the second lookup repeats the first.
    /// </summary>
    private static string LegacyEntry(string programName) =>
        programName.StartsWith(ProgramName, System.StringComparison.OrdinalIgnoreCase)
            ? LegacyProgramName + programName[ProgramName.Length..]
            : programName;

    /// <summary>
    /// Sucht den eigenen Programmeintrag — <c>programs</c> kann eine Liste mit
    /// <c>name</c>-Feldern oder ein Objekt mit dem Programmnamen als Schlüssel sein.
    /// </summary>
    private static JsonElement? FindProgram(JsonElement root, string programName)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("programs", out var list))
            return null;
        if (list.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in list.EnumerateArray())
            {
                // Name match ignores case; the first matching entry wins.
                if (string.Equals(Str(entry, "name"), programName, System.StringComparison.OrdinalIgnoreCase))
                    return entry;
            }
            return null;
        }
        // In the object form the key is matched exactly, case-sensitively.
        return list.ValueKind == JsonValueKind.Object && list.TryGetProperty(programName, out var direct)
            ? direct
            : null;
    }

    /// <summary>Commit ohne Zustandsanhang (<c>e7cd2b8.dirty</c> → <c>e7cd2b8</c>).</summary>
    public static string SourceCommit(string commit)
    {
        var dot = commit.IndexOf('.');
        // Everything from the first dot on is dropped; without a dot the input is returned as is.
        return dot >= 0 ? commit[..dot] : commit;
    }

    /// <summary>
    /// Trennt die lokale Fassung <c>Version+Commit</c> in Version und Commit. Ohne
    /// <b>Plus</b>-Anhang ist der Commit leer.
    /// </summary>
    public static (string Version, string Commit) SplitInformational(string informational)
    {
        // Null becomes an empty version and an empty commit.
        var s = (informational ?? "").Trim();
        var plus = s.IndexOf('+');
        return plus >= 0 ? (s[..plus], s[(plus + 1)..]) : (s, "");
    }

    /// <summary>Numerischer Vergleich der Versionsteile; ohne Vorabanhang (nach <c>-</c>) ist eine Version neuer.</summary>
    public static int CompareVersions(string a, string b)
    {
        var (na, ta) = Split(a.Trim());
        var (nb, tb) = Split(b.Trim());
        for (var i = 0; i < System.Math.Max(na.Length, nb.Length); i++)
        {
            var x = i < na.Length ? na[i] : 0;
            var y = i < nb.Length ? nb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        // "1.5" is newer than "1.5-beta"; two tags compare ordinally.
        if (ta.Length == 0 && tb.Length > 0) return 1;
        if (ta.Length > 0 && tb.Length == 0) return -1;
        return string.CompareOrdinal(ta, tb);
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    internal static (int[] Core, string Tag) Split(string v)
    {
        var dash = v.IndexOf('-');
        var tag = dash >= 0 ? v[(dash + 1)..] : "";
        // Non-numeric parts count as 0: "1.4.x" gives [1, 4, 0].
        var core = (dash >= 0 ? v[..dash] : v).Split('.')
            .Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
        return (core, tag);
    }
}
