/*
 * Keeps the form's live fields and a separate list of deleted ones. Lookup is by exact ordinal
 * name and returns the first match. UniqueName normalizes a base name and appends the smallest
 * free numeric suffix. DocumentProperties and SecurityOptions are plain holders for the info
 * strings and for passwords with permission switches, which all default to allowed.
 */
namespace SymeVel.Core.Model;

/// <summary>
/// The document's form model: named fields, each owning its widgets.
/// </summary>
public sealed class FormModel
{
    public List<FormField> Fields { get; } = [];
    public List<FormField> DeletedFields { get; } = [];

    public FormField? Find(string name) =>
        Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.Ordinal));

    /// <summary>"Feld" → "Feld_2" style: first free name.</summary>
    public string UniqueName(string baseName)
    {
        // Blank input falls back to "Feld"; otherwise " a.b " becomes "a_b", and if "a_b" and
        // "a_b_2" exist the loop returns "a_b_3".
        baseName = string.IsNullOrWhiteSpace(baseName) ? "Feld" : baseName.Trim().Replace('.', '_');
        if (Find(baseName) is null) return baseName;
        for (var i = 2; ; i++)
        {
            var cand = $"{baseName}_{i}";
            if (Find(cand) is null) return cand;
        }
    }
}

/// <summary>Document information.</summary>
public sealed class DocumentProperties
{
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Keywords { get; set; } = "";
    public string Creator { get; set; } = "";
    public string Producer { get; set; } = "";
    public string CreationDate { get; set; } = "";
    public string ModDate { get; set; } = "";
    public bool Changed { get; set; }

    /// <summary>
    /// A shallow copy gives an independent object here, because every member is a string or a bool.
    /// </summary>
    public DocumentProperties Clone() => (DocumentProperties)MemberwiseClone();
}

/// <summary>User/owner passwords and permission flags.</summary>
public sealed class SecurityOptions
{
    public string UserPassword { get; set; } = "";
    public string OwnerPassword { get; set; } = "";
    public bool AllowPrint { get; set; } = true;
    public bool AllowCopy { get; set; } = true;
    public bool AllowModify { get; set; } = true;
    public bool AllowForms { get; set; } = true;
}
