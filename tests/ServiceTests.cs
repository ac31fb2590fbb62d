/*
 * Tests the app's services directly: the signature library in the app's data folders,
 * ImageLoader's conversion of image bytes for PDF embedding, and UpdateService. UpdateService is
 * run against an update server whose manifest URLs come from environment variables. WithUpdateUrl
 * points UpdateService at a given URL for one block and restores the previous value in finally, so
 * the override does not reach other tests. The corrupted-index test restores the index file in
 * finally.
 */
using System.Security.Cryptography;
using Avalonia.Headless.XUnit;
using SkiaSharp;
using SymeVel.App.Services;
using Xunit;

namespace SymeVel.Tests;

/// <summary>The services the app calls (signature library, images, updates against the stand-in).</summary>
public class ServiceTests
{
    /// <summary>The manifest address of a running update stand-in, as .ci/run exports it.</summary>
    internal static string StandIn(string variable) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } url ? url
        : throw new InvalidOperationException($"{variable} fehlt: die Update-Tests brauchen den laufenden Stand-in stubs/UpdateServer "
            + "(.ci/run startet ihn und setzt SYMEVEL_TEST_NEWER_URL, SYMEVEL_TEST_CURRENT_URL und SSL_CERT_FILE).");

    /// <summary>Points UpdateService at a stand-in for the duration of <paramref name="body"/>.</summary>
    internal static void WithUpdateUrl(string url, Action body)
    {
        var before = Environment.GetEnvironmentVariable(UpdateService.UrlVariable);
        Environment.SetEnvironmentVariable(UpdateService.UrlVariable, url);
        // Restored even when the body throws; a previous null removes the variable again.
        try { body(); }
        finally { Environment.SetEnvironmentVariable(UpdateService.UrlVariable, before); }
    }

    [AvaloniaFact]
    public void SignatureLibraryKeepsListsAndRemovesASignature()
    {
        using var bitmap = new SKBitmap(40, 20);
        bitmap.Erase(SKColors.DarkBlue);
        var png = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();

        // The saved entry is found again among the loaded ones by its Id, with its name and pixel
        // size.
        var saved = SignatureLibrary.Add(png, 40, 20, "Erika Muster", initials: false);
        var listed = Assert.Single(SignatureLibrary.Load(), s => s.Id == saved.Id);
        Assert.Equal(("Erika Muster", 40, 20), (listed.Name, listed.PixelWidth, listed.PixelHeight));
        Assert.Equal(png, listed.LoadBytes());
        Assert.NotNull(listed.LoadBitmap());

        // Removing an entry also deletes its image file.
        SignatureLibrary.Remove(listed);
        Assert.DoesNotContain(SignatureLibrary.Load(), s => s.Id == saved.Id);
        Assert.False(File.Exists(saved.ImagePath));
    }

    [AvaloniaFact]
    public void SignatureLibrarySkipsEntriesWithoutImageAndSurvivesABrokenIndex()
    {
        var png = new SKBitmap(4, 4).Encode(SKEncodedImageFormat.Png, 100).ToArray();
        var gone = SignatureLibrary.Add(png, 4, 4, "Ohne Bild", initials: true);
        // An entry whose image file is missing is left out of Load.
        File.Delete(gone.ImagePath);
        Assert.DoesNotContain(SignatureLibrary.Load(), s => s.Id == gone.Id);

        var index = Path.Combine(AppPaths.SignaturesDir, "unterschriften.json");
        var before = File.ReadAllText(index);
        try
        {
            // A corrupt index makes Load return an empty list instead of throwing; the original
            // text is written back in finally.
            File.WriteAllText(index, "{ kaputt");
            Assert.Empty(SignatureLibrary.Load());
        }
        finally { File.WriteAllText(index, before); }
    }

    [Fact]
    public void ImageLoaderTurnsABitmapIntoPngWithItsSizeAndPassesJpegThrough()
    {
        // A 3×2 24-bit BMP, bottom-up rows padded to 4 bytes, all pixels red.
        var bmp = new List<byte>();
        void U32(int v) => bmp.AddRange(BitConverter.GetBytes(v));
        void U16(short v) => bmp.AddRange(BitConverter.GetBytes(v));
        // 3 pixels × 3 bytes = 9, padded to 12 bytes per row; two rows give 24 bytes.
        const int rowBytes = 12, pixels = rowBytes * 2;
        // File header: the size 54 + 24, a reserved zero and the pixel offset 54; then the 40-byte
        // info header with width 3, height 2, one plane, 24 bits, no compression, the image size,
        // horizontal and vertical resolution, and zero palette counts.
        bmp.AddRange("BM"u8.ToArray()); U32(54 + pixels); U32(0); U32(54);
        U32(40); U32(3); U32(2); U16(1); U16(24); U32(0); U32(pixels); U32(2835); U32(2835); U32(0); U32(0);
        for (int row = 0; row < 2; row++)
        {
            // BMP pixels are stored blue, green, red, so 0, 0, 255 is red.
            for (int x = 0; x < 3; x++) bmp.AddRange(new byte[] { 0, 0, 255 });
            // The 3 padding bytes bring the row to 12.
            bmp.AddRange(new byte[3]);
        }

        var png = ImageLoader.ToPdfCompatible(bmp.ToArray());
        // Output starts with the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.Equal((3, 2), ImageLoader.GetPixelSize(png));
        using (var decoded = SKBitmap.Decode(png))
            Assert.Equal(SKColors.Red, decoded.GetPixel(2, 1));

        // JPEG and 8-bit PNG are embedded as they are, not re-encoded.
        using var photo = new SKBitmap(5, 7);
        var jpeg = photo.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
        // The very same array comes back: no copy and no re-encoding.
        Assert.Same(jpeg, ImageLoader.ToPdfCompatible(jpeg));
        var flat = photo.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        Assert.Same(flat, ImageLoader.ToPdfCompatible(flat));
        Assert.Equal((5, 7), ImageLoader.GetPixelSize(jpeg));

        // Bytes no decoder recognises raise NotSupportedException.
        Assert.Throws<NotSupportedException>(() => ImageLoader.ToPdfCompatible("kein Bild"u8.ToArray()));
    }

    [AvaloniaFact]
    public void UpdateServiceFindsOfferForNewerVersionNoneForTheSameAndRefusesAnAlteredDownload()
    {
        string newer = StandIn("SYMEVEL_TEST_NEWER_URL"), current = StandIn("SYMEVEL_TEST_CURRENT_URL");

        // The server for the current version offers nothing, so CheckAsync returns null.
        WithUpdateUrl(current, () => Assert.Null(AppHarness.Run(() => UpdateService.CheckAsync(manual: true))));

        WithUpdateUrl(newer, () =>
        {
            var offer = AppHarness.Run(() => UpdateService.CheckAsync(manual: true));
            Assert.NotNull(offer);
            // The offer's version must compare higher than the running one.
            Assert.True(SymeVel.Core.Updates.UpdateCheck.CompareVersions(offer.Version, UpdateService.DisplayVersion) > 0);
            Assert.StartsWith("https://127.0.0.1:", offer.DownloadUrl);

            // The same file, but the manifest names another SHA-256: nothing is kept.
            var folder = Path.Combine(Platform.Current.CacheDirectory, "updates");
            var name = Path.GetFileName(new Uri(offer.DownloadUrl).LocalPath);
            // Any cached copy is removed first, so the later check for leftovers is not misled by
            // an older download.
            if (File.Exists(Path.Combine(folder, name))) File.Delete(Path.Combine(folder, name));
            // Only the expected hash differs: the hash of unrelated bytes, in lower-case hex.
            var altered = offer with { Sha256 = Convert.ToHexStringLower(SHA256.HashData("anders"u8)) };
            var error = Assert.Throws<InvalidDataException>(() =>
                AppHarness.Run(() => UpdateService.DownloadAsync(altered, null, CancellationToken.None)));
            Assert.Contains("SHA-256", error.Message);
            // Neither the finished file nor its .part file is left behind.
            Assert.False(File.Exists(Path.Combine(folder, name)) || File.Exists(Path.Combine(folder, name + ".part")));
        });
    }
}
