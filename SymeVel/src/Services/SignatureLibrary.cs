using System.IO;
using System.Text.Json;

#if WPF
namespace SymeVel.Services;
#else
namespace SymeVel.App.Services;
#endif

/// <summary>Persönliche Signaturvorlage aus dem Nutzerprofil.</summary>
public sealed class SavedSignature
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public bool IsInitials { get; set; }
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;
    /// <summary>
    /// The image file is named after Id, so Id must stay usable as a file name. The default is 32
    /// hex digits.
    /// </summary>
    public string ImagePath => Path.Combine(AppPaths.SignaturesDir, Id + ".png");

    public byte[] LoadBytes() => File.ReadAllBytes(ImagePath);

#if WPF
    public System.Windows.Media.Imaging.BitmapSource? LoadBitmap()
    {
        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole file, so the PNG is not held open afterwards. Freezing allows
            // use from other threads, and any failure returns null.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(ImagePath);
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }
#else
    public Avalonia.Media.Imaging.Bitmap? LoadBitmap() { try { return new(ImagePath); } catch { return null; } }
#endif
}

/// <summary>Verwaltet gespeicherte Unterschriften und Paraphen pro Windows-Nutzer.</summary>
public static class SignatureLibrary
{
    private static string IndexFile => Path.Combine(AppPaths.SignaturesDir, "unterschriften.json");

    public static List<SavedSignature> Load()
    {
        try
        {
            if (File.Exists(IndexFile))
            {
                var list = JsonSerializer.Deserialize<List<SavedSignature>>(File.ReadAllText(IndexFile)) ?? [];
                // Entries whose image file is gone are skipped. An unreadable or malformed index
                // yields an empty list.
                return list.Where(s => File.Exists(s.ImagePath)).ToList();
            }
        }
        catch { }
        return [];
    }

    private static void SaveIndex(List<SavedSignature> list) =>
        File.WriteAllText(IndexFile, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));

    public static SavedSignature Add(byte[] png, int width, int height, string name, bool initials)
    {
        // Add and Remove reload from disk and rewrite the whole index. Entries Load skipped are
        // dropped from the file too.
        var list = Load();
        var s = new SavedSignature { Name = name, IsInitials = initials, PixelWidth = width, PixelHeight = height };
        // The image is written before the index, so an entry is only recorded once its file
        // exists.
        File.WriteAllBytes(s.ImagePath, png);
        // The newest entry goes first.
        list.Insert(0, s);
        SaveIndex(list);
        return s;
    }

    public static void Remove(SavedSignature sig)
    {
        var list = Load();
        list.RemoveAll(s => s.Id == sig.Id);
        SaveIndex(list);
        // The index is updated before the delete, so a failed delete leaves a stray file but no
        // entry.
        try { File.Delete(sig.ImagePath); } catch { }
    }
}
