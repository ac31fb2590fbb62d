using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;
using SymeVel.Core.Writing;
using System.Text.RegularExpressions;

namespace SymeVel.Core.Forms;

#region Serienbrief (mail merge)

public sealed class MailMergeOptions
{
    /// <summary>Folder for individual (one per record) PDFs.</summary>
    public string OutputFolder { get; set; } = "";
    /// <summary>File name pattern; {FieldName} or {#} (record number) are replaced.</summary>
    public string FileNamePattern { get; set; } = "Formular_{#}";
    /// <summary>Also produce one combined PDF if set; null disables it.</summary>
    public string? CombinedPath { get; set; }
    /// <summary>Write one PDF per record.</summary>
    public bool SeparateFiles { get; set; } = true;
    /// <summary>Flatten each output (form fields uneditable). Combined output is built from flattened pages.</summary>
    public bool Flatten { get; set; }
}

public sealed class MailMergeResult
{
    public List<string> Files { get; } = new();
    public string? CombinedFile { get; set; }
    public int Count { get; set; }
}

/// <summary>
/// PDF24-parity mail merge: one filled PDF per data row. The template's field names are matched
/// against the data headers (case/umlaut-insensitive); unmatched field names fall back to substring
/// containment, then stay untouched.
/// </summary>
public static class MailMerge
{
    /// <summary>
    /// Maps each PDF field name to a data column header: exact (case/umlaut-insensitive) match first,
    /// then mutual substring containment as a fallback (e.g. "anrede" ↔ "Anrede-Pos 1").
    /// Result: field name → header.
    /// </summary>
    public static Dictionary<string, string> AutoMap(IEnumerable<string> fieldNames, IReadOnlyList<string> headers)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        var normHeaders = headers.Select(h => (orig: h, norm: Normalize(h))).ToList();
        foreach (string f in fieldNames)
        {
            string nf = Normalize(f);
            var hit = normHeaders.FirstOrDefault(h => h.norm == nf);
            // The substring fallback needs at least 3 normalized characters on both sides, so
            // short names like "nr" never match loosely. The first header in list order wins.
            if (hit.orig is null && nf.Length >= 3)
                hit = normHeaders.FirstOrDefault(h => h.norm.Length >= 3 && (h.norm.Contains(nf) || nf.Contains(h.norm)));
            if (hit.orig is not null) map[f] = hit.orig;
        }
        return map;
    }

    internal static string Normalize(string s)
    {
        // Folding runs after lowercasing and before stripping. That way "Straße" becomes "strasse"
        // and matches "Strasse" rather than collapsing to "strae".
        s = s.ToLowerInvariant()
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
        return Regex.Replace(s, "[^a-z0-9]", "");
    }

    /// <summary>Builds a safe file name from the pattern, the row data, and the row number.</summary>
    public static string BuildFileName(string pattern, IReadOnlyDictionary<string, string> row, int number)
    {
        string name = Regex.Replace(pattern, @"\{([^}]+)\}", m =>
        {
            string k = m.Groups[1].Value;
            if (k == "#") return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Placeholders are looked up by exact header (ordinal). An unknown column becomes an
            // empty string.
            return row.TryGetValue(k, out string? v) ? v : "";
        });
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim().Trim('.');
        // For example, "{Name}" with a blank name in record 7 gives "Formular_7.pdf".
        if (name.Length == 0) name = "Formular_" + number;
        // The cap applies before ".pdf" is appended, so names are at most 124 characters.
        if (name.Length > 120) name = name[..120];
        if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf";
        return name;
    }

    /// <summary>
    /// Runs the merge: for every data row, the template gets its mapped form-field values dropped in,
    /// and the result is written to <see cref="MailMergeOptions.OutputFolder"/> and/or collected into
    /// a combined PDF. <paramref name="mapping"/> maps PDF field name → data column header.
    /// </summary>
    public static MailMergeResult Run(
        PdfSession template,
        DataTableSource data,
        IReadOnlyDictionary<string, string> mapping,
        MailMergeOptions options,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken cancel = default)
    {
        var result = new MailMergeResult();
        // The template is serialized once and every record reloads a fresh copy, so values from
        // one row never carry into the next.
        byte[] templateBytes = template.WriteToBytes();
        var combined = new List<byte[]>();
        bool wantCombined = !string.IsNullOrEmpty(options.CombinedPath);
        if (options.SeparateFiles) Directory.CreateDirectory(options.OutputFolder);
        // Compared case-insensitively because common file systems treat "Max.pdf" and "max.pdf" as
        // the same file. The second one becomes "max (2).pdf".
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        int recordNo = 0;
        foreach (var row in data.Rows)
        {
            cancel.ThrowIfCancellationRequested();
            // recordNo is 1-based and counts every row. It feeds both {#} and progress.
            recordNo++;

            // PDF field name → value for this record.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (field, header) in mapping)
                if (row.TryGetValue(header, out string? value))
                    values[field] = value;

            // A protected template is written encrypted, so its copy opens with the template's password.
            var doc = PdfSession.FromBytes(templateBytes, "merge.pdf", template.Security?.UserPassword);
            try
            {
                doc.SetFieldValues(values, "Formulardaten übernehmen");
                byte[] outBytes = doc.WriteToBytes(new SaveOptions { Flatten = options.Flatten });

                if (options.SeparateFiles)
                {
                    string file = BuildFileName(options.FileNamePattern, row, recordNo);
                    string baseName = Path.GetFileNameWithoutExtension(file);
                    int n = 2;
                    while (!usedNames.Add(file)) file = $"{baseName} ({n++}).pdf"; // avoid collisions
                    string full = Path.Combine(options.OutputFolder, file);
                    PdfSession.WriteFileAtomic(full, outBytes);
                    result.Files.Add(full);
                }

                if (wantCombined)
                    // Flattened pages can't be altered by the continuation save → merge cleanly.
                    combined.Add(options.Flatten ? outBytes : PdfiumDocument.Flatten(outBytes));

                result.Count++;
                progress?.Report((recordNo, data.Rows.Count));
            }
            finally { doc.Dispose(); }
        }

        // No combined file is written when there are no rows.
        if (wantCombined && combined.Count > 0)
        {
            byte[] merged = PdfiumDocument.Merge(combined);
            PdfSession.WriteFileAtomic(options.CombinedPath!, merged);
            result.CombinedFile = options.CombinedPath;
        }
        return result;
    }
}

#endregion
