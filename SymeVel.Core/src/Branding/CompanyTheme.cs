/*
 * Reads a company theme JSON into role-named ARGB colours, vets a download feed entry, and
 * recolours pixels through a palette map. Parse and TryParseColor fill a role-to-colour
 * dictionary, and BuildMap pairs that dictionary by role with a base palette into RGB From/To
 * pairs. MapColor then resolves each pixel against those pairs by nearest RGB distance. ParseFeed
 * only gates the pack URL, hash text and size.
 */
using System.Globalization;
using System.Text.Json;

namespace SymeVel.Core.Branding;

/// Firmen-Theme: Parsen, Familienabstand, Palettenabbildung und Feed-Validierung.
public static class CompanyTheme
{
    /// Obergrenze des Paket-Downloads.
    public const long MaxPackSize = 40 * 1024 * 1024;

    public static CompanyThemeData Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing schema, or one like 1.5 that doesn't fit an Int32, becomes 0 and is rejected
        // like any value other than 1.
        if (root.ValueKind != JsonValueKind.Object || Int(root, "schema", 0) != 1)
            throw new FormatException("Unbekanntes Theme-Format.");
        // Role keys are case-sensitive, and a repeated key keeps its last valid colour because the
        // indexer overwrites.
        var colors = new Dictionary<string, uint>(StringComparer.Ordinal);
        if (root.TryGetProperty("colors", out var c) && c.ValueKind == JsonValueKind.Object)
            foreach (var p in c.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String &&
                    TryParseColor(p.Value.GetString(), out var argb))
                    colors[p.Name] = argb;
        // Without a company object, id and name both come back as empty strings.
        var company = root.TryGetProperty("company", out var co) ? co : default;
        return new CompanyThemeData
        {
            Version = Int(root, "version", 0),
            CompanyId = Str(company, "id"),
            CompanyName = Str(company, "name"),
            Colors = colors,
        };
    }

    /// Feed: Paket-URL + SHA-256 + Größe — nur https, SHA mit 64 Zeichen, Größe ≤ 40 MB.
    public static CompanyThemeFeed? ParseFeed(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return null;
        var pack = Str(root, "pack");
        // Hash wird in Kleinschreibung übernommen.
        var sha = Str(root, "sha256").ToLowerInvariant();
        var size = root.TryGetProperty("size", out var s) && s.TryGetInt64(out var v) ? v : 0L;
        if (!Uri.TryCreate(pack, UriKind.Absolute, out var u) ||
            u.Scheme != Uri.UriSchemeHttps)
            return null;
        // Size must lie in 1 to MaxPackSize, i.e. 1 to 41,943,040 bytes; a missing size is 0 and
        // fails here.
        if (sha.Length != 64 || size <= 0 || size > MaxPackSize) return null;
        return new CompanyThemeFeed(Int(root, "version", 0), pack, sha, size);
    }

    /// "#RRGGBB" oder "#AARRGGBB" → ARGB. false bei Syntaxfehler.
    public static bool TryParseColor(string? value, out uint argb)
    {
        argb = 0;
        var hex = (value ?? "").Trim().TrimStart('#');
        // Six digits get an opaque alpha, so "#336699" becomes FF336699 and parses to 0xFF336699;
        // shorthand such as "#abc" fails the length check.
        if (hex.Length == 6) hex = "FF" + hex;
        return hex.Length == 8 && uint.TryParse(hex, NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out argb);
    }

    /// Palettenkarte bauen: Basisfarbe → Firmenfarbe je Rolle, jede Basisfarbe nur einmal.
    public static IReadOnlyList<(uint From, uint To)> BuildMap(
        IReadOnlyDictionary<string, uint> basePalette, IReadOnlyDictionary<string, uint> company)
    {
        // The first role in basePalette's order to claim an RGB value keeps it, and roles absent
        // from company are skipped. Alpha is dropped on both sides so MapColor can keep each
        // pixel's own.
        var map = new List<(uint, uint)>();
        foreach (var (role, from) in basePalette)
            if (company.TryGetValue(role, out var to) &&
                !map.Exists(m => (m.Item1 & 0xFFFFFFu) == (from & 0xFFFFFFu)))
                map.Add((from & 0xFFFFFFu, to & 0xFFFFFFu));
        return map;
    }

    /// Farbe per Familienabstand auflösen: nächster Basiswert (≤ maxDistance);
    /// Helligkeit relativ zum Basiswert; unbekannte Farben unverändert.
    public static uint MapColor(uint argb, IReadOnlyList<(uint From, uint To)> map, int maxDistance = 48)
    {
        if (map.Count == 0) return argb;
        var alpha = argb & 0xFF000000u;
        var rgb = argb & 0xFFFFFFu;
        (uint From, uint To) best = default;
        int bestDist = int.MaxValue;
        foreach (var p in map)
        {
            int dist = Distance(rgb, p.From);
            // Strict less-than keeps the earliest pair when two are equally close.
            if (dist < bestDist) { bestDist = dist; best = p; }
        }
        if (bestDist == 0) return alpha | best.To;
        if (bestDist > maxDistance) return argb;
        // Each channel moves by the From-to-To offset and is clamped to 0..255. Example: with From
        // 0x336699 and To 0x993300, input 0x803A6699 is 7 away; red becomes 0x3A+0x99−0x33=0xA0,
        // green 0x33 and blue 0, giving 0x80A03300.
        return alpha
            | (uint)(Math.Clamp(Ch(rgb, 16) + Ch(best.To, 16) - Ch(best.From, 16), 0, 255) << 16)
            | (uint)(Math.Clamp(Ch(rgb, 8) + Ch(best.To, 8) - Ch(best.From, 8), 0, 255) << 8)
            | (uint)Math.Clamp(Ch(rgb, 0) + Ch(best.To, 0) - Ch(best.From, 0), 0, 255);

        static int Ch(uint g, int shift) => (int)((g >> shift) & 0xFFu);
    }

    /// <summary>
    /// Euclidean RGB distance truncated to an int, ignoring alpha.
    /// </summary>
    private static int Distance(uint a, uint b)
    {
        uint dr = ((a >> 16) & 0xFF) - ((b >> 16) & 0xFF);
        int dg = (int)((a >> 8) & 0xFF) - (int)((b >> 8) & 0xFF);
        int db = (int)(a & 0xFF) - (int)(b & 0xFF);
        return (int)Math.Sqrt(dr * dr + dg * dg + db * db);
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static int Int(JsonElement e, string name, int fallback) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
        v.TryGetInt32(out var i) ? i : fallback;
}
