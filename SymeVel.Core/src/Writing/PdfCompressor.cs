/*
 * Shrinks a PDF by reopening already-written bytes with PdfSharp, editing its objects in place and
 * saving again, all under SessionWriter.WriteLock. A Job runs fixed stages: it drops page
 * thumbnails and PieceInfo, walks page content to learn how large each image is painted,
 * re-encodes eligible images as JPEG at the level's dpi and quality, re-deflates other streams and
 * merges byte-identical stream objects. Placement must be measured before images are recoded, and
 * duplicates are merged last so fingerprints see final bytes. Run then applies any encryption,
 * reloads the saved bytes through Pdfium to confirm the page count, and returns whichever of
 * output, source file or intermediate fits the size and security rules.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;

namespace SymeVel.Core.Writing;

/// <summary>
/// General-purpose PDF slimming. It does not preserve digital signatures;
/// <see cref="HasDigitalSignatures"/> lets the caller warn first.
/// </summary>
public static class PdfCompressor
{
    // Below this, recompression costs more than it saves and rarely survives: stamps,
    // masks and small embedded icons are left alone.
    private const int MinImagePixels = 1024;
    /// <summary>
    /// Compared against the encoded stream length, not the pixel count, and checked before any
    /// decoding work starts.
    /// </summary>
    private const int MinImageBytes = 2048;
    /// <summary>
    /// Upper bound on width × height; at three channels 150 million pixels already means a 450 MB
    /// decoded buffer, so larger images are never decoded.
    /// </summary>
    private const long MaxImagePixels = 150_000_000;
    // Only downsample when the image would be at least this much larger than the
    // target, so a print-resolution image is never pointlessly smoothed.
    private const double DownsampleMargin = 1.25;
    // An encode must beat the original by this factor to be kept, otherwise a
    // marginal gain would come at the cost of another generation of lossy loss.
    private const double MinImageGain = 0.9;

    /// <summary>
    /// True when any source's renderer reports at least one signature; Compress does not call this
    /// itself, so a caller that wants to warn must ask first.
    /// </summary>
    public static bool HasDigitalSignatures(PdfSession session) =>
        session.Sources.Any(s => s.Renderer.GetSignatures().Count > 0);

    /// <summary>
    /// Binary units with culture-formatted numbers: 2048 gives "2 KB", 3,670,016 gives "3.5 MB".
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes / 1024.0 / 1024.0:0.0} MB"
    };

    /// <summary>Target rendering dpi; 0 keeps images as they are.</summary>
    private static (int Dpi, int Quality) Profile(CompressionLevel level) => level switch
    {
        CompressionLevel.High => (200, 85),
        CompressionLevel.Balanced => (150, 72),
        CompressionLevel.Smallest => (96, 50),
        _ => (0, 0)
    };

    /// <summary>
    /// Compresses the session's current state — after split, merge or edits.
    /// <paramref name="baseOptions"/> carries the export flags; encryption is taken
    /// from it, or from the session when it has none.
    /// </summary>
    public static CompressionResult Compress(PdfSession session, SaveOptions baseOptions, CompressionLevel level)
    {
        // Resolved here but held back: the intermediate is written without it and Run applies it
        // after the job has edited the streams.
        var security = baseOptions.Security ?? session.Security;
        // Copies the export flags but swaps in a fresh SecurityOptions, so the chosen encryption
        // is not applied at this stage.
        var plain = new SaveOptions
        {
            EmbedObjects = baseOptions.EmbedObjects,
            Flatten = baseOptions.Flatten,
            Pages = baseOptions.Pages,
            SkipFieldValues = baseOptions.SkipFieldValues,
            Security = new SecurityOptions()
        };
        // Serialises split, merge and edit results into one byte array that Run reopens for
        // modification.
        var intermediate = session.WriteToBytes(plain);

        // A clean single document still sitting in its source file: the original
        // bytes are the honest reference for judging the size gain.
        byte[]? reference = !session.IsDirty
                            && session.Sources.Count == 1
                            && session.Security is null
                            && !session.Primary.Renderer.IsEncrypted
            ? session.Primary.Bytes
            : null;

        // When reference is null, Run measures the gain against the intermediate's own length
        // instead.
        return Run(intermediate, reference, level, security);
    }

    /// <summary>
    /// Compresses already-written bytes — used when another save flow has encryption
    /// to apply, which needs the bytes to exist before it can run.
    /// </summary>
    public static CompressionResult Compress(byte[] pdf, CompressionLevel level, SecurityOptions? security = null) =>
        Run(pdf, pdf, level, security);

    /// <summary>
    /// Shared by both Compress overloads; reference is the baseline for the size comparison and a
    /// fallback result, input is the document actually opened and edited.
    /// </summary>
    private static CompressionResult Run(byte[] input, byte[]? reference, CompressionLevel level, SecurityOptions? security)
    {
        // The whole open, edit, save and verify sequence holds the lock that SessionWriter also
        // uses, so it cannot interleave with another write.
        lock (SessionWriter.WriteLock)
        {
            // Modify mode lets the job replace stream bytes and dictionary entries directly on the
            // loaded objects.
            using var doc = PdfReader.Open(new MemoryStream(input), PdfDocumentOpenMode.Modify);
            // Both options make the save emit compressed streams, including page content streams
            // the job does not repack itself.
            doc.Options.NoCompression = false;
            doc.Options.CompressContentStreams = true;
            // Captured before the job runs so the reloaded result can be checked against it.
            int pageCount = doc.PageCount;

            // The job mutates doc in place; its counters are read back into the result below.
            var job = new Job(doc, level);
            job.Execute();

            // Applied after the job so encryption covers the final stream bytes.
            if (security is not null)
                SessionWriter.ApplySecurity(doc, security);

            using var ms = new MemoryStream();
            doc.Save(ms, closeStream: false);
            byte[] output = ms.ToArray();

            // Checked on the bytes that will actually be saved: whatever was just
            // written must open and have all its pages.
            string? check = security is null ? null
                : !string.IsNullOrEmpty(security.UserPassword) ? security.UserPassword : security.OwnerPassword;
            // The user password is preferred and the owner password used only when the user one is
            // empty; with no security, or both empty, no password is passed.
            using (var written = PdfiumDocument.Load(output, string.IsNullOrEmpty(check) ? null : check, true))
            {
                // A page-count mismatch throws, so the caller receives no result at all rather
                // than a damaged file.
                if (written.PageCount != pageCount)
                    throw new InvalidOperationException($"Die komprimierte Datei hat {written.PageCount} statt {pageCount} Seiten.");
            }

            // OriginalSize always reports this baseline, even when the baseline itself is what
            // gets returned.
            long original = reference?.Length ?? input.Length;
            // Example: reference 1,000,000 bytes, output 1,050,000, no security → the reference
            // bytes are returned; with security set the 1,050,000-byte encrypted output is
            // returned.
            byte[] chosen = output;
            // If the result is not smaller, the untouched source file wins when there is one and
            // no encryption was requested.
            // Otherwise the unencrypted intermediate wins, but only when no encryption was
            // requested; with security set, the encrypted output is kept even if it grew.
            if (output.Length >= original && reference is not null && security is null)
                chosen = reference;
            else if (output.Length >= original && security is null)
                chosen = input;

            // Counts come from the job even when a fallback array is chosen, so they can describe
            // work whose bytes were discarded.
            return new CompressionResult
            {
                Bytes = chosen,
                OriginalSize = original,
                ImagesTotal = job.ImagesTotal,
                ImagesChanged = job.ImagesChanged,
                StreamsRepacked = job.StreamsRepacked,
                DuplicatesRemoved = job.DuplicatesRemoved
            };
        }
    }

    /// <summary>
    /// zlib-wrapped decompression, the format FlateDecode uses; the triple-size capacity is only a
    /// starting guess. Corrupt data throws, and every caller runs inside a catch that skips the
    /// stream.
    /// </summary>
    private static byte[] Inflate(byte[] data)
    {
        using var src = new System.IO.Compression.ZLibStream(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
        using var dst = new MemoryStream(data.Length * 3);
        src.CopyTo(dst);
        return dst.ToArray();
    }

    /// <summary>
    /// SmallestSize trades speed for ratio; callers keep the result only if it beats the bytes
    /// already stored.
    /// </summary>
    private static byte[] Deflate(byte[] data)
    {
        using var dst = new MemoryStream(data.Length / 2 + 64);
        using (var z = new System.IO.Compression.ZLibStream(dst, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
            z.Write(data);
        return dst.ToArray();
    }

    /// <summary>
    /// Menu entries in display order; Lossless falls to Profile's default (0, 0), so images are
    /// never recoded at that level.
    /// </summary>
    public static IReadOnlyList<(CompressionLevel Level, string Title, string Description)> Levels { get; } =
        new (CompressionLevel, string, string)[]
        {
            (CompressionLevel.Lossless, "Verlustfrei", "Bilder bleiben unverändert. Spart nur bei ungünstig gespeicherten Dateien."),
            (CompressionLevel.High, "Hohe Qualität", "Bilder auf 200 dpi – gut für den Druck."),
            (CompressionLevel.Balanced, "Ausgewogen (empfohlen)", "Bilder auf 150 dpi – gut für Bildschirm und E-Mail."),
            (CompressionLevel.Smallest, "Kleinste Datei", "Bilder auf 96 dpi – Bilder wirken beim Hineinzoomen und im Druck sichtbar gröber.")
        };

    /// <summary>
    /// One compression pass over a single open document; it holds the level's dpi and quality, the
    /// placement data gathered before recoding, and the counters Run reports.
    /// </summary>
    private sealed class Job
    {
        private readonly PdfDocument _doc;
        private readonly int _dpi;
        private readonly int _quality;
        /// <summary>
        /// Counters are public fields written during Execute and read only after it returns.
        /// </summary>
        public int ImagesTotal;
        public int ImagesChanged;
        public int StreamsRepacked;
        public int DuplicatesRemoved;
        /// <summary>
        /// Largest painted width and height in points per image dictionary; reference equality
        /// makes each PDF object its own key, independent of how PdfSharp compares items.
        /// </summary>
        private readonly Dictionary<PdfDictionary, (double Wpt, double Hpt)> _placement = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Cleared by any unreadable content stream or form nesting deeper than 16; once false,
        /// TargetSize keeps every image at its own size.
        /// </summary>
        private bool _placementReliable = true;

        /// <summary>
        /// Dpi 0 from Profile switches placement measurement and image recoding off entirely.
        /// </summary>
        public Job(PdfDocument doc, CompressionLevel level)
        {
            _doc = doc;
            (_dpi, _quality) = Profile(level);
        }

        /// <summary>
        /// Order matters: placement is measured before recoding changes image sizes, repacking
        /// follows recoding, and duplicate merging runs last on final stream bytes.
        /// </summary>
        public void Execute()
        {
            RemoveExtras();

            // Every stream dictionary, not only images: the same list feeds the image loop and the
            // repack loop.
            var images = _doc.Internals.GetAllObjects().OfType<PdfDictionary>()
                .Where(d => d.Stream is not null).ToList();
            // Soft masks are found through their parents so they are never recoded as images; they
            // change only through ShrinkMask when the parent shrinks.
            var masks = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            foreach (var image in images)
                if (IsImage(image) && PdfLowLevel.GetDict(image, "/SMask") is { } mask)
                    masks.Add(mask);

            // Placement data is used only for downsampling, so at Lossless the content streams are
            // not parsed.
            if (_dpi > 0)
                MeasurePlacement();
            foreach (var image in images)
            {
                // Masks and non-images are excluded here, so ImagesTotal counts only images that
                // could be recoded.
                if (!IsImage(image) || masks.Contains(image))
                    continue;
                ImagesTotal++;
                // At Lossless images are still counted but none is touched.
                if (_dpi > 0 && TryRecodeImage(image))
                    ImagesChanged++;
            }

            // Streams recoded above now carry /DCTDecode and are skipped by TryRepack's filter
            // check.
            foreach (var d in images)
                if (TryRepack(d))
                    StreamsRepacked++;

            // Fingerprints include the final encoded bytes, so identical images recoded the same
            // way above can merge here.
            RemoveDuplicates();
        }

        /// <summary>
        /// Yields pages lazily by index; callers consume it in a single forward pass.
        /// </summary>
        private IEnumerable<PdfPage> Pages()
        {
            for (int i = 0; i < _doc.PageCount; i++)
                yield return _doc.Pages[i];
        }

        private static bool IsImage(PdfDictionary d) => PdfLowLevel.GetName(d, "/Subtype") == "/Image";

        /// <summary>
        /// Thumbnails and private application data are never displayed by a
        /// conforming viewer; dropping them shrinks some files considerably at no
        /// visual cost.
        /// </summary>
        private void RemoveExtras()
        {
            foreach (var page in Pages())
            {
                // Only the page entries are removed; the objects they pointed to are no longer
                // referenced from the page.
                page.Elements.Remove("/Thumb");
                page.Elements.Remove("/PieceInfo");
            }
            // The catalog carries its own PieceInfo, removed the same way.
            _doc.Internals.Catalog.Elements.Remove("/PieceInfo");
        }

        /// <summary>
        /// Walks every page together with its Form XObjects and records, per image,
        /// the largest size at which it is actually painted. Images that are only
        /// reachable from annotation appearance streams are simply absent — the
        /// caller must not downsample those, which is why <see cref="TargetSize"/>
        /// keeps such images at their own size instead of defaulting to "exactly fits".
        /// </summary>
        private void MeasurePlacement()
        {
            // One try spans all pages: a failure on any page marks placement unreliable, and sizes
            // already noted are then ignored by TargetSize.
            try
            {
                foreach (var page in Pages())
                {
                    // UserUnit scales user space; with 2, an image drawn 100 units wide measures
                    // 200 points, which halves its computed native dpi.
                    double userUnit = PdfLowLevel.GetNumber(page.Elements["/UserUnit"]) ?? 1;
                    var resources = PdfLowLevel.GetDict(page, "/Resources");
                    // Each page starts from a matrix carrying only the UserUnit scale, at nesting
                    // depth 0.
                    Walk(ContentReader.ReadContent(page), resources, new Matrix(userUnit, 0, 0, userUnit, 0, 0), 0);
                }
            }
            catch
            {
                // A content stream the parser cannot read must not prevent
                // compression; it only rules downsampling out everywhere.
                _placementReliable = false;
            }
        }

        /// <summary>
        /// Tracks the current transformation matrix through q, Q and cm and records every image
        /// painted with Do; all other operators leave the matrix unchanged here.
        /// </summary>
        private void Walk(CSequence ops, PdfDictionary? resources, Matrix start, int depth)
        {
            // Limits recursion through nested or cyclic forms; hitting the limit gives up on
            // placement rather than trusting partial data.
            if (depth > 16) { _placementReliable = false; return; }

            var ctm = start;
            var stack = new Stack<Matrix>();
            foreach (var obj in ops)
            {
                if (obj is not COperator op)
                    continue;

                switch (op.OpCode.OpCodeName)
                {
                    // q saves the current matrix and Q restores it; an unmatched Q is ignored
                    // instead of failing.
                    case OpCodeName.q:
                        stack.Push(ctm);
                        break;
                    case OpCodeName.Q:
                        if (stack.Count > 0)
                            ctm = stack.Pop();
                        break;
                    // Prepends the new matrix to the current one, as cm does: under identity, "100
                    // 0 0 50 0 0 cm" yields A=100, D=50, a 100 × 50 pt image area.
                    case OpCodeName.cm when op.Operands.Count == 6:
                    {
                        // Operands that are neither integers nor reals count as 0.
                        var v = op.Operands.Select(Num).ToArray();
                        ctm = new Matrix(v[0], v[1], v[2], v[3], v[4], v[5]).Then(ctm);
                        break;
                    }
                    // The name is resolved in the current resources' /XObject dictionary; an
                    // unknown name paints nothing and is skipped.
                    case OpCodeName.Do when op.Operands.Count == 1 && op.Operands[0] is CName name && resources is not null:
                    {
                        var xobjects = PdfLowLevel.GetDict(resources, "/XObject");
                        var xobject = xobjects is null ? null : PdfLowLevel.GetDict(xobjects, name.Name);
                        if (xobject is null)
                            break;
                        switch (PdfLowLevel.GetName(xobject, "/Subtype"))
                        {
                            // Images fill the unit square, so the matrix alone gives their painted
                            // size.
                            case "/Image":
                                Note(xobject!, ctm);
                                break;
                            case "/Form":
                                // Forms inherit the caller's matrix and, unless they carry their
                                // own, its resources.
                                WalkForm(xobject!, resources, ctm, depth);
                                break;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A valid six-entry /Matrix is applied before the caller's matrix; without one the form
        /// draws in the caller's space.
        /// </summary>
        private void WalkForm(PdfDictionary form, PdfDictionary parentResources, Matrix ctm, int depth)
        {
            var local = ctm;
            if (PdfLowLevel.GetArray(form, "/Matrix") is { } arr && arr.Elements is { Count: 6 })
            {
                // Entries that are not numbers count as 0, which can collapse the form to zero
                // size so its images go unrecorded.
                var v = Enumerable.Range(0, 6).Select(i => PdfLowLevel.GetNumber(arr.Elements[i]) ?? 0).ToArray();
                local = new Matrix(v[0], v[1], v[2], v[3], v[4], v[5]).Then(ctm);
            }
            // A form without a stream paints nothing, so nothing is recorded.
            if (form.Stream is null)
                return;
            // Content is parsed from the decoded stream bytes; a form's own /Resources takes
            // precedence over its parent's.
            Walk(ContentReader.ReadContent(form.Stream.UnfilteredValue),
                 PdfLowLevel.GetDict(form, "/Resources") ?? parentResources, local, depth + 1);
        }

        /// <summary>
        /// Painted size is the length of each transformed unit axis, so rotation does not affect
        /// it: matrix 0 200 -100 0 gives w=200, h=100.
        /// </summary>
        private void Note(PdfDictionary image, Matrix m)
        {
            double w = Math.Sqrt(m.A * m.A + m.B * m.B);
            double h = Math.Sqrt(m.C * m.C + m.D * m.D);
            // Zero-size placements carry no resolution information and are not recorded.
            if (w <= 0 || h <= 0)
                return;
            // An image painted several times keeps its largest width and height, so downsampling
            // suits the biggest use.
            _placement[image] = _placement.TryGetValue(image, out var p)
                ? (Math.Max(p.Wpt, w), Math.Max(p.Hpt, h))
                : (w, h);
        }

        /// <summary>
        /// Maps PdfSharp's integer and real content operands to double; any other operand becomes
        /// 0.
        /// </summary>
        private static double Num(CObject o) => o switch
        {
            CInteger i => i.Value,
            CReal r => r.Value,
            _ => 0
        };

        /// <summary>
        /// The pixel size the image may shrink to, or its own size when its placement
        /// is unknown. Shrinking is only safe for images we watched being painted.
        /// </summary>
        private (int W, int H) TargetSize(PdfDictionary image, int width, int height)
        {
            // Images never seen on a page, such as those reached only through annotation
            // appearances, keep their size.
            if (!_placementReliable || !_placement.TryGetValue(image, out var place))
                return (width, height);

            // Dpi is taken on the less dense axis: 3000 × 2000 px painted at 720 × 480 pt is 300
            // dpi on both axes.
            double nativeDpi = Math.Min(width / (place.Wpt / 72.0), height / (place.Hpt / 72.0));
            // At Balanced the threshold is 150 × 1.25 = 187.5, so an image at 180 dpi stays as it
            // is.
            if (nativeDpi <= _dpi * DownsampleMargin)
                return (width, height);

            // The 300-dpi example at Balanced gets ratio 0.5 and becomes 1500 × 1000 pixels.
            double ratio = _dpi / nativeDpi;
            // Each axis is rounded separately and never falls below one pixel.
            return (Math.Max(1, (int)Math.Round(width * ratio)), Math.Max(1, (int)Math.Round(height * ratio)));
        }

        /// <summary>One forgotten decoder must not abort the whole job.</summary>
        private bool TryRecodeImage(PdfDictionary image)
        {
            // Every exception except OutOfMemoryException turns into "not changed", so the image
            // keeps its original dictionary and stream.
            try { return RecodeImage(image); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
        }

        /// <summary>
        /// Passes through a series of gates, each of which leaves the image untouched; the
        /// dictionary is rewritten only after a JPEG has proven smaller.
        /// </summary>
        private bool RecodeImage(PdfDictionary image)
        {
            // Streams under MinImageBytes are left alone before any decoding.
            if (image.Stream is null || image.Stream.Value.Length < MinImageBytes)
                return false;
            // Stencil masks hold 1-bit shapes, not colours, and are skipped.
            if (PdfLowLevel.Resolve(image.Elements["/ImageMask"]) is PdfBoolean mask && mask.Value)
                return false;
            // Decode arrays, colour-key masks and matte-blended soft masks all
            // describe exact pixel values; recoding would silently invalidate them.
            if (image.Elements["/Decode"] is not null)
                return false;
            // Only the array form of /Mask, a colour key, is rejected; a stencil mask stream does
            // not stop the recode.
            if (PdfLowLevel.Resolve(image.Elements["/Mask"]) is PdfArray)
                return false;
            // Also reused below: the soft mask is shrunk when the parent is resized.
            var smask = PdfLowLevel.GetDict(image, "/SMask");
            if (smask is not null && smask.Elements["/Matte"] is not null)
                return false;

            // Missing dimensions become 0 and fail the pixel check; the long product avoids int
            // overflow, since 50,000 × 50,000 exceeds int.MaxValue.
            int width = (int)(PdfLowLevel.GetNumber(image.Elements["/Width"]) ?? 0);
            int height = (int)(PdfLowLevel.GetNumber(image.Elements["/Height"]) ?? 0);
            if (width * (long)height < MinImagePixels || width * (long)height > MaxImagePixels)
                return false;

            // Colour spaces Parse cannot map, such as /DeviceCMYK, stop the recode.
            var cs = ImageColorSpace.Parse(image.Elements["/ColorSpace"]);
            if (cs is null)
                return false;

            // wasJpeg tells whether the source was already lossy, which decides whether the
            // few-colours guard applies.
            byte[]? pixels = DecodePixels(image, width, height, cs, out var wasJpeg);
            if (pixels is null)
                return false;

            // Without a resize the image can still be re-encoded, for example a flate-compressed
            // photo that JPEG stores much smaller.
            var target = TargetSize(image, width, height);
            int outW = target.W;
            int outH = target.H;
            bool resize = outW != width || outH != height;

            // A lossless image with only a few colours would come out as lossy JPEG
            // and pay for any gain in generation loss: palettized flat graphics in
            // particular flatten into banding. Leave those alone, even at Smallest.
            if (!wasJpeg && FewColors(pixels, cs.OutputChannels))
                return false;

            // Pixels come out of DecodePixels as one byte per channel, 1 or 3 channels, which is
            // exactly what BoxResample and EncodeJpeg expect.
            int channels = cs.OutputChannels;
            byte[] source = resize ? BoxResample(pixels, width, height, outW, outH, channels) : pixels;
            byte[]? jpeg = EncodeJpeg(source, outW, outH, channels, _quality);
            // The JPEG must be under 90% of the stored size: against a 100,000-byte stream it must
            // be below 90,000 bytes.
            if (jpeg is null || jpeg.Length >= image.Stream.Value.Length * MinImageGain)
                return false;

            // From here the dictionary is rewritten to describe a plain 8-bit JPEG of the new
            // size.
            image.Stream.Value = jpeg;
            image.Elements["/Length"] = new PdfInteger(jpeg.Length);
            image.Elements["/Width"] = new PdfInteger(outW);
            image.Elements["/Height"] = new PdfInteger(outH);
            image.Elements["/BitsPerComponent"] = new PdfInteger(8);
            image.Elements["/Filter"] = new PdfName("/DCTDecode");
            // Predictor parameters and alternate images belong to the old encoding and are removed
            // with it.
            image.Elements.Remove("/DecodeParms");
            image.Elements.Remove("/DP");
            image.Elements.Remove("/Alternates");
            // An indexed image has been expanded through its palette, so it switches to the
            // palette's base colour space; other colour spaces stay as they are.
            if (cs.OutputColorSpace is not null)
                image.Elements["/ColorSpace"] = cs.OutputColorSpace;
            // A mask is shrunk only when the parent's size changed, so mask and image stay in
            // step.
            if (resize && smask is not null)
                ShrinkMask(smask, outW, outH);
            return true;
        }

        /// <summary>
        /// Brings a soft mask down to its parent's new size: a mask kept at the full
        /// resolution of its parent throws away much of what the recode just saved.
        ///
        /// Deliberately not JPEG: lossy edges would show up as a halo around
        /// transparent areas.
        /// </summary>
        private static void ShrinkMask(PdfDictionary mask, int parentW, int parentH)
        {
            // Any failure during decoding or resampling leaves the mask as it was.
            try
            {
                int width = (int)(PdfLowLevel.GetNumber(mask.Elements["/Width"]) ?? 0);
                int height = (int)(PdfLowLevel.GetNumber(mask.Elements["/Height"]) ?? 0);
                // Same pixel bounds as images; masks with a /Decode array are skipped because
                // their values must stay exact.
                if (width * (long)height < MinImagePixels || width * (long)height > MaxImagePixels
                    || mask.Stream is null || mask.Elements["/Decode"] is not null)
                    return;
                // Only 8-bit masks are handled, so 1-, 2- or 4-bit masks keep their original data.
                if ((int)(PdfLowLevel.GetNumber(mask.Elements["/BitsPerComponent"]) ?? 0) != 8)
                    return;
                // Downsampling only: a mask is never enlarged.
                if (width <= parentW && height <= parentH)
                    return;

                // A soft mask is single-channel; any colour space that maps to more channels stops
                // here.
                var cs = ImageColorSpace.Parse(mask.Elements["/ColorSpace"]);
                if (cs is null || cs.OutputChannels != 1)
                    return;
                // A JPEG-coded mask is left as it is rather than decoded and re-encoded.
                byte[]? pixels = DecodePixels(mask, width, height, cs, out var jpeg);
                if (pixels is null || jpeg)
                    return;

                // Each axis is clamped on its own: a 2000 × 1000 mask under a parent now 1000 ×
                // 500 becomes 1000 × 500, while an 800 × 1000 mask becomes 800 × 500.
                int outW = Math.Min(width, parentW);
                int outH = Math.Min(height, parentH);
                byte[] small = BoxResample(pixels, width, height, outW, outH, 1);
                // Kept only if the deflated result beats the mask's current stored bytes.
                byte[] packed = Deflate(small);
                if (packed.Length >= mask.Stream.Value.Length)
                    return;

                mask.Stream.Value = packed;
                mask.Elements["/Length"] = new PdfInteger(packed.Length);
                mask.Elements["/Width"] = new PdfInteger(outW);
                mask.Elements["/Height"] = new PdfInteger(outH);
                // The mask ends up as plain flate data with no predictor, so old decode parameters
                // are removed.
                mask.Elements["/Filter"] = new PdfName("/FlateDecode");
                mask.Elements.Remove("/DecodeParms");
                mask.Elements.Remove("/DP");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Leave the full-resolution mask in place.
            }
        }

        /// <summary>
        /// Decodes an image stream to one byte per output channel. Plain DCT, flate
        /// and unfiltered data are accepted; other codecs are not.
        /// </summary>
        private static byte[]? DecodePixels(PdfDictionary image, int width, int height, ImageColorSpace cs, out bool wasJpeg)
        {
            // Set before any early return, so callers can always read it.
            wasJpeg = false;
            // A /Filter entry that is neither a name nor an array of names is not decoded.
            var filters = FilterNames(image);
            if (filters is null)
                return null;
            byte[] encoded = image.Stream!.Value;
            // A missing /BitsPerComponent is taken as 8.
            int bpc = (int)(PdfLowLevel.GetNumber(image.Elements["/BitsPerComponent"]) ?? 8);

            // A lone DCT filter goes to Skia; an indexed JPEG is rejected because its samples are
            // palette indices.
            if (filters.Count == 1 && filters[0] == "/DCTDecode")
            {
                wasJpeg = true;
                return cs.Indexed ? null : DecodeJpeg(encoded, width, height, cs.OutputChannels);
            }
            // Any chain that still holds an image codec or /Crypt is refused, including DCT
            // combined with other filters.
            if (filters.Any(f => f is "/DCTDecode" or "/JPXDecode" or "/JBIG2Decode" or "/CCITTFaxDecode" or "/Crypt"))
                return null;

            // Parameters come either from a dictionary or from the first entry of an array,
            // whichever form the file uses.
            var parms = PdfLowLevel.Dict(image.Elements["/DecodeParms"])
                        ?? PdfLowLevel.Array(image.Elements["/DecodeParms"])?.Elements.Select(PdfLowLevel.Dict).FirstOrDefault();

            // Names in flate abbreviated form are common enough to accept.
            byte[] raw;
            // A single flate filter is inflated here, no filter uses the bytes as stored, and any
            // other chain is decoded by PdfSharp only when it has no parameters.
            if (filters.Count == 1 && filters[0] is "/FlateDecode" or "/Fl")
                raw = Inflate(encoded);
            else if (filters.Count == 0)
                raw = encoded;
            else if (parms is null)
                raw = image.Stream.UnfilteredValue;
            else
                return null;

            // Bytes per row rounded up to whole bytes: width 101, one component, 1 bit gives (101
            // + 7) / 8 = 13.
            int rowBytes = (width * cs.SourceComponents * bpc + 7) / 8;
            if (parms is not null)
            {
                // Predictors 10 and above are PNG row filters; 1 means none; any other value, such
                // as TIFF predictor 2, is not supported.
                int predictor = (int)(PdfLowLevel.GetNumber(parms.Elements["/Predictor"]) ?? 1);
                if (predictor >= 10)
                    raw = PngUnpredict(raw, rowBytes, Math.Max(1, cs.SourceComponents * bpc / 8));
                else if (predictor != 1)
                    return null;
            }
            // Checked so ToOutput never reads beyond the data.
            if (raw.Length < (long)rowBytes * height)
                return null;

            return cs.ToOutput(raw, width, height, bpc, rowBytes);
        }

        /// <summary>
        /// Missing /Filter gives an empty list; a name gives one entry; null marks a form the
        /// callers will not handle.
        /// </summary>
        private static List<string>? FilterNames(PdfDictionary d)
        {
            var f = PdfLowLevel.Resolve(d.Elements["/Filter"]);
            if (f is null)
                return [];
            if (f is PdfName single)
                return [single.Value];
            if (f is PdfArray arr)
            {
                var names = new List<string>();
                foreach (var el in arr.Elements)
                {
                    // One non-name element rejects the whole array.
                    if (PdfLowLevel.Resolve(el) is not PdfName n)
                        return null;
                    names.Add(n.Value);
                }
                return names;
            }
            return null;
        }

        /// <summary>
        /// Each row is stored with one leading filter-type byte; integer division drops any
        /// trailing partial row.
        /// </summary>
        private static byte[] PngUnpredict(byte[] data, int rowBytes, int bpp)
        {
            int rows = data.Length / (rowBytes + 1);
            var output = new byte[rows * rowBytes];
            for (int row = 0; row < rows; row++)
            {
                int src = row * (rowBytes + 1);
                int dst = row * rowBytes;
                byte filter = data[src++];
                for (int i = 0; i < rowBytes; i++)
                {
                    // Neighbours come from already-restored output and count as 0 beyond the left
                    // and top edges.
                    int left = i >= bpp ? output[dst + i - bpp] : 0;
                    int up = row > 0 ? output[dst + i - rowBytes] : 0;
                    int up_left = i >= bpp && row > 0 ? output[dst + i - rowBytes - bpp] : 0;
                    // Types 1 to 4 are Sub, Up, Average and Paeth; any other byte, including 0,
                    // adds nothing.
                    int predictor = filter switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, up_left),
                        _ => 0
                    };
                    // The byte cast wraps the sum modulo 256.
                    output[dst + i] = (byte)(data[src + i] + predictor);
                }
            }
            return output;

            // Picks whichever neighbour is closest to left + up − upper-left, preferring left,
            // then up: a=10, b=20, c=15 gives p=15 and returns 15.
            static int Paeth(int a, int b, int c)
            {
                int p = a + b - c;
                int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
            }
        }

        /// <summary>
        /// Returns false as soon as the distinct colours pass the cap: a grey image with 33 levels
        /// is not few, an RGB image with 200 colours is.
        /// </summary>
        private static bool FewColors(byte[] px, int channels)
        {
            int cap = channels == 1 ? 32 : 256;
            var seen = new HashSet<int>();
            for (int i = 0; i + channels <= px.Length; i += channels)
            {
                // RGB pixels are packed into one int key of 24 bits.
                int key = channels == 1 ? px[i] : px[i] | px[i + 1] << 8 | px[i + 2] << 16;
                if (seen.Add(key) && seen.Count > cap)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Area-weighted average: every source pixel contributes in proportion to how
        /// much of the destination cell it covers, so a down-scaled image never drops
        /// detail.
        /// </summary>
        private static byte[] BoxResample(byte[] src, int sw, int sh, int dw, int dh, int ch)
        {
            var dst = new byte[dw * dh * ch];
            double fx = (double)sw / dw, fy = (double)sh / dh;
            // Destination rows are computed in parallel; each writes only its own output row and
            // has its own accumulator.
            Parallel.For(0, dh, dy =>
            {
                double y0 = dy * fy, y1 = (dy + 1) * fy;
                // The covered source span is widened to whole pixels and clamped to the image.
                int sy0 = (int)y0, sy1 = Math.Min(sh, (int)Math.Ceiling(y1));
                var acc = new double[ch];
                for (int dx = 0; dx < dw; dx++)
                {
                    double x0 = dx * fx, x1 = (dx + 1) * fx;
                    double weight = 0;
                    int sx0 = (int)x0, sx1 = Math.Min(sw, (int)Math.Ceiling(x1));
                    Array.Clear(acc);
                    for (int sy = sy0; sy < sy1; sy++)
                    {
                        // Vertical overlap of source row sy with the output cell, between 0 and 1.
                        double wy = Math.Min(sy + 1, y1) - Math.Max(sy, y0);
                        int srcRow = sy * sw * ch;
                        for (int sx = sx0; sx < sx1; sx++)
                        {
                            double w = wy * (Math.Min(sx + 1, x1) - Math.Max(sx, x0));
                            weight += w;
                            int s = srcRow + sx * ch;
                            for (int k = 0; k < ch; k++)
                                acc[k] += src[s + k] * w;
                        }
                    }
                    int d = (dy * dw + dx) * ch;
                    for (int k = 0; k < ch; k++)
                        dst[d + k] = (byte)Math.Clamp((int)Math.Round(acc[k] / weight), 0, 255);
                }
            });
            return dst;
        }

        private static byte[]? DecodeJpeg(byte[] jpeg, int width, int height, int channels)
        {
            // The frame's component count must match the declared colour space; a
            // mismatch is a file we don't trust.
            if (JpegComponents(jpeg) != channels)
                return null;
            // Skia's decoded size must match the dictionary's /Width and /Height, or the stream is
            // rejected.
            using var codec = SkiaSharp.SKCodec.Create(new SkiaSharp.SKMemoryStream(jpeg));
            if (codec is null || codec.Info.Width != width || codec.Info.Height != height)
                return null;

            // Grey decodes straight to one byte per pixel; colour decodes to unpremultiplied RGBA
            // and is reduced to RGB below.
            var info = new SkiaSharp.SKImageInfo(width, height, channels == 1 ? SkiaSharp.SKColorType.Gray8 : SkiaSharp.SKColorType.Rgba8888,
                channels == 1 ? SkiaSharp.SKAlphaType.Opaque : SkiaSharp.SKAlphaType.Unpremul);
            using var bitmap = new SkiaSharp.SKBitmap(info);
            if (codec.GetPixels(info, bitmap.GetPixels()) != SkiaSharp.SKCodecResult.Success)
                return null;

            // Skia rows may carry padding, which is why every copy uses bitmap.RowBytes.
            byte[] s = bitmap.Bytes;
            if (channels == 1)
                return TightRows(s, width, height, bitmap.RowBytes);

            // The alpha byte is dropped, leaving tightly packed RGB triples.
            var outBytes = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int so = y * bitmap.RowBytes + x * 4, d = (y * width + x) * 3;
                    outBytes[d] = s[so];
                    outBytes[d + 1] = s[so + 1];
                    outBytes[d + 2] = s[so + 2];
                }
            return outBytes;
        }

        /// <summary>
        /// Returns the same array when rows have no padding, otherwise a packed copy.
        /// </summary>
        private static byte[] TightRows(byte[] px, int width, int height, int rowBytes)
        {
            if (rowBytes == width)
                return px;
            var result = new byte[width * height];
            for (int y = 0; y < height; y++)
                Buffer.BlockCopy(px, y * rowBytes, result, y * width, width);
            return result;
        }

        /// <summary>Component count of the frame header, or 0 if none can be found.</summary>
        private static int JpegComponents(byte[] j)
        {
            // Starts after the two-byte start-of-image marker and walks segments by their length
            // fields.
            int pos = 2;
            // The bound keeps the read at pos + 9 inside the array.
            while (pos + 9 < j.Length)
            {
                // Bytes between markers are skipped one at a time.
                if (j[pos] != 0xFF) { pos++; continue; }
                byte marker = j[pos + 1];
                // Fill bytes, stuffed zeros and the standalone RST, SOI and EOI markers carry no
                // length field.
                if (marker is 0 or 0xFF or (>= 0xD0 and <= 0xD9)) { pos += marker == 0xFF ? 1 : 2; continue; }
                // SOF markers C0–CF except C4, C8 and CC; after marker, length, precision, height
                // and width, the component count sits at offset 9.
                if (marker is (>= 0xC0 and <= 0xCF) and not 0xC4 and not 0xC8 and not 0xCC)
                    return j[pos + 9];
                // Any other segment is jumped over using its two-byte big-endian length.
                pos += 2 + ((j[pos + 2] << 8) | j[pos + 3]);
            }
            return 0;
        }

        /// <summary>
        /// Writes pixels straight into the Skia bitmap's buffer, honouring its row stride, then
        /// encodes from a pixmap over that buffer.
        /// </summary>
        private static unsafe byte[]? EncodeJpeg(byte[] px, int width, int height, int channels, int quality)
        {
            using var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(width, height,
                channels == 1 ? SkiaSharp.SKColorType.Gray8 : SkiaSharp.SKColorType.Rgba8888,
                SkiaSharp.SKAlphaType.Opaque));
            byte* dst = (byte*)bitmap.GetPixels();
            int stride = bitmap.RowBytes;
            for (int y = 0; y < height; y++)
            {
                byte* row = dst + y * stride;
                if (channels == 1)
                    Marshal.Copy(px, y * width, (IntPtr)row, width);
                else
                    for (int x = 0; x < width; x++)
                    {
                        int i = (y * width + x) * 3;
                        row[x * 4] = px[i];
                        row[x * 4 + 1] = px[i + 1];
                        row[x * 4 + 2] = px[i + 2];
                        // RGB pixels are widened to RGBA with full alpha; alpha is ignored when
                        // encoding anyway.
                        row[x * 4 + 3] = 255;
                    }
            }

            using var pix = bitmap.PeekPixels();
            // Quality 80 and up, here only High at 85, keeps more colour detail with 4:2:2
            // subsampling; lower levels use 4:2:0.
            var options = new SkiaSharp.SKJpegEncoderOptions(quality, quality >= 80
                ? SkiaSharp.SKJpegEncoderDownsample.Downsample422
                : SkiaSharp.SKJpegEncoderDownsample.Downsample420,
                SkiaSharp.SKJpegEncoderAlphaOption.Ignore);
            using var data = pix.Encode(options);
            // A failed encode yields null, which RecodeImage treats as no gain.
            return data?.ToArray();
        }

        /// <summary>
        /// Re-compresses any stream of 128 bytes or more with the strongest zlib setting and keeps
        /// it only if smaller; exceptions other than OutOfMemoryException just skip the stream.
        /// </summary>
        private bool TryRepack(PdfDictionary d)
        {
            try
            {
                var stream = d.Stream;
                if (stream is null || stream.Value.Length < 128)
                    return false;

                var type = PdfLowLevel.GetName(d, "/Type");
                // Cross-reference streams, object streams and metadata are left in their stored
                // form.
                if (type is "/XRef" or "/ObjStm" or "/Metadata")
                    return false;

                var filters = FilterNames(d);
                if (filters is null || filters.Any(f => f is "/DCTDecode" or "/JPXDecode" or "/JBIG2Decode" or "/CCITTFaxDecode" or "/Crypt"))
                    return false;
                // Streams with decode parameters are skipped: rewriting the filter would drop
                // their predictor.
                if (d.Elements["/DecodeParms"] is not null || d.Elements["/DP"] is not null)
                    return false;

                byte[] data;
                // Data is fully decoded: stored bytes, a single inflate, or PdfSharp decoding a
                // longer chain.
                if (filters.Count == 0)
                    data = stream.Value;
                else if (filters.Count == 1 && filters[0] is "/FlateDecode" or "/Fl")
                    data = Inflate(stream.Value);
                else
                    data = stream.UnfilteredValue;
                if (data.Length == 0)
                    return false;

                // Whatever chain the stream had, it ends up as one /FlateDecode filter.
                var packed = Deflate(data);
                if (packed.Length >= stream.Value.Length)
                    return false;

                stream.Value = packed;
                d.Elements["/Length"] = new PdfInteger(packed.Length);
                d.Elements["/Filter"] = new PdfName("/FlateDecode");
                return true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return false;
            }
        }

        /// <summary>
        /// Folds byte-identical stream objects into one. Font programs and shared
        /// background images are often written once per page; collapsing them is
        /// free and often the largest single win. Cross-reference streams, object
        /// streams and metadata are left alone.
        /// </summary>
        private void RemoveDuplicates()
        {
            // Up to three passes: merging children changes the references inside their parents,
            // which can make those parents identical in the next pass; a pass with no duplicates
            // ends early.
            for (int pass = 0; pass < 3; pass++)
            {
                // The first object seen with a fingerprint is the one kept.
                var byHash = new Dictionary<string, PdfDictionary>();
                var remap = new Dictionary<PdfObject, PdfReference>(ReferenceEqualityComparer.Instance);
                foreach (var d in _doc.Internals.GetAllObjects().OfType<PdfDictionary>())
                {
                    // Only indirect objects can be redirected, so streams without a reference are
                    // ignored.
                    if (d.Stream is null || d.Reference is null)
                        continue;
                    var type = PdfLowLevel.GetName(d, "/Type");
                    if (type is "/XRef" or "/ObjStm" or "/Metadata")
                        continue;
                    // The key also covers dictionary entries, so identical bytes with a different
                    // colour space or filter stay separate.
                    string key = Fingerprint(d);
                    if (byHash.TryGetValue(key, out var keep))
                        remap[d] = keep.Reference!;
                    else
                        byHash[key] = d;
                }
                if (remap.Count == 0)
                    return;

                // One shared seen-set per pass prevents revisiting containers and loops through
                // cyclic structures.
                var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
                foreach (var obj in _doc.Internals.GetAllObjects())
                    Rewrite(obj, remap, seen);
                Rewrite(_doc.Internals.Catalog, remap, seen);
                // Counts each redirected duplicate, summed across passes.
                DuplicatesRemoved += remap.Count;
            }
        }

        /// <summary>
        /// The dictionary description plus the SHA-256 of the stored, still-encoded bytes; the same
        /// content encoded differently does not match.
        /// </summary>
        private static string Fingerprint(PdfDictionary d)
        {
            var sb = new StringBuilder();
            Describe(d, sb, 0);
            sb.Append('|').Append(Convert.ToHexString(SHA256.HashData(d.Stream!.Value)));
            return sb.ToString();
        }

        /// <summary>
        /// Keys are sorted ordinally so entry order does not matter; nesting beyond depth 8 falls
        /// back to the item's ToString text.
        /// </summary>
        private static void Describe(PdfItem item, StringBuilder sb, int depth)
        {
            switch (item)
            {
                case PdfReference r:
                    // A reference is written as its object number alone, so two objects pointing
                    // at the same target match.
                    sb.Append(r.ObjectID.ObjectNumber).Append('R');
                    break;
                case PdfDictionary d when depth < 8:
                    sb.Append('<');
                    foreach (string key in d.Elements.KeyNames.Select(n => n.Value).OrderBy(n => n, StringComparer.Ordinal))
                    {
                        // /Length only restates the stream size; the hashed bytes
                        // already identify the data.
                        if (key == "/Length" && depth == 0)
                            continue;
                        sb.Append(key).Append(' ');
                        Describe(d.Elements[key], sb, depth + 1);
                    }
                    sb.Append('>');
                    break;
                case PdfArray a when depth < 8:
                    sb.Append('[');
                    foreach (var el in a.Elements)
                    {
                        Describe(el, sb, depth + 1);
                        sb.Append(' ');
                    }
                    sb.Append(']');
                    break;
                default:
                    sb.Append(item);
                    break;
            }
        }

        /// <summary>
        /// Replaces references to duplicates with the keeper's reference, descending into direct
        /// dictionaries and arrays but never through a reference; referenced objects are reached by
        /// the caller's loop instead.
        /// </summary>
        private static void Rewrite(PdfItem item, Dictionary<PdfObject, PdfReference> map, HashSet<object> seen)
        {
            if (item is PdfDictionary d)
            {
                if (!seen.Add(d))
                    return;
                // Keys are copied to a list first because entries are replaced during the loop.
                foreach (string key in d.Elements.KeyNames.Select(n => n.Value).ToList())
                {
                    var el = d.Elements[key];
                    if (el is PdfReference r && r.Value is not null && map.TryGetValue(r.Value, out var kept))
                        d.Elements[key] = kept;
                    else if (el is not PdfReference)
                        Rewrite(el, map, seen);
                }
            }
            else if (item is PdfArray a)
            {
                if (!seen.Add(a))
                    return;
                for (int i = 0; i < a.Elements.Count; i++)
                {
                    var el = a.Elements[i];
                    if (el is PdfReference r && r.Value is not null && map.TryGetValue(r.Value, out var kept))
                        a.Elements[i] = kept;
                    else if (el is not PdfReference)
                        Rewrite(el, map, seen);
                }
            }
        }

        /// <summary>
        /// Affine matrix in PDF order [a b c d e f]; Then applies this matrix first and outer
        /// after: scale 2 Then translate (10, 0) maps x to 2x + 10.
        /// </summary>
        private readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
        {
            public Matrix Then(Matrix outer) => new(
                A * outer.A + B * outer.C,
                A * outer.B + B * outer.D,
                C * outer.A + D * outer.C,
                C * outer.B + D * outer.D,
                E * outer.A + F * outer.C + outer.E,
                E * outer.B + F * outer.D + outer.F);
        }
    }

    /// <summary>
    /// How decoded samples map onto output channels: direct grey or RGB data, or an
    /// indexed palette lookup.
    /// </summary>
    private sealed class ImageColorSpace
    {
        /// <summary>
        /// Samples per pixel in the stream: 1 for an indexed image, whose palette then supplies
        /// OutputChannels bytes.
        /// </summary>
        public int SourceComponents { get; private init; }
        public int OutputChannels { get; private init; }
        public bool Indexed => Palette is not null;
        private byte[]? Palette { get; init; }
        /// <summary>
        /// Colour space written back after recoding; null means the image keeps its existing entry.
        /// </summary>
        public PdfItem? OutputColorSpace { get; private init; }

        /// <summary>
        /// Handles grey and RGB names with their abbreviations, ICCBased with N of 1 or 3, CalRGB,
        /// CalGray, and Indexed over one of these; anything else returns null.
        /// </summary>
        public static ImageColorSpace? Parse(PdfItem? item)
        {
            switch (PdfLowLevel.Resolve(item))
            {
                case PdfName name:
                    return name.Value switch
                    {
                        "/DeviceRGB" or "/RGB" => new() { SourceComponents = 3, OutputChannels = 3 },
                        "/DeviceGray" or "/G" => new() { SourceComponents = 1, OutputChannels = 1 },
                        _ => null
                    };
                case PdfArray { Elements.Count: >= 2 } arr:
                {
                    string? head = (PdfLowLevel.Resolve(arr.Elements[0]) as PdfName)?.Value;
                    // A four-channel ICC profile yields null, so CMYK images are never recoded.
                    if (head == "/ICCBased" && PdfLowLevel.Dict(arr.Elements[1]) is { } icc)
                    {
                        int n = (int)(PdfLowLevel.GetNumber(icc.Elements["/N"]) ?? 0);
                        return n is 1 or 3 ? new() { SourceComponents = n, OutputChannels = n } : null;
                    }
                    if (head == "/CalRGB")
                        return new() { SourceComponents = 3, OutputChannels = 3 };
                    if (head == "/CalGray")
                        return new() { SourceComponents = 1, OutputChannels = 1 };
                    // Indexed needs all four entries; hival is not read, so the palette length
                    // alone bounds valid indices.
                    if (head is "/Indexed" or "/I" && arr.Elements.Count == 4)
                    {
                        var baseCs = Parse(arr.Elements[1]);
                        // The base must itself be parseable and not indexed.
                        if (baseCs is null || baseCs.Indexed)
                            return null;
                        // The lookup table can be a string or a stream; other forms return null.
                        var table = PdfLowLevel.Resolve(arr.Elements[3]) is { } p ? p switch
                        {
                            PdfString s => PdfStringBytes(s),
                            PdfDictionary pd when pd.Stream is not null => pd.Stream.UnfilteredValue,
                            _ => null
                        } : null;
                        if (table is null) return null;
                        return new()
                        {
                            SourceComponents = 1,
                            OutputChannels = baseCs.OutputChannels,
                            Palette = table,
                            OutputColorSpace = arr.Elements[1]
                        };
                    }
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Each character is cast to byte, keeping its low 8 bits.
        /// </summary>
        private static byte[] PdfStringBytes(PdfString s) => s.Value.Select(c => (byte)c).ToArray();

        /// <summary>
        /// Produces one byte per output channel — the unpacked form the resampler
        /// wants — or null when the samples cannot be expressed that way.
        /// </summary>
        public byte[]? ToOutput(byte[] data, int width, int height, int bpc, int rowBytes)
        {
            // Direct colour is accepted only at 8 bits, where rows have no padding and the data is
            // contiguous.
            if (Palette is null)
            {
                if (bpc != 8)
                    return null;
                int direct = width * height * OutputChannels;
                // Longer data is cut to exactly width × height × channels.
                if (data.Length == direct)
                    return data;
                var packed = new byte[direct];
                Buffer.BlockCopy(data, 0, packed, 0, direct);
                return packed;
            }

            if (bpc is not (1 or 2 or 4 or 8))
                return null;
            var result = new byte[width * height * OutputChannels];
            // Selects one sample: 15 for 4-bit indices.
            int mask = (1 << bpc) - 1;
            for (int row = 0; row < height; row++)
            {
                int src = row * rowBytes;
                for (int x = 0; x < width; x++)
                {
                    int bit = x * bpc;
                    // Samples are read most significant bit first: at bpc 4, pixel 3 sits at bit
                    // 12, the low nibble of the row's second byte.
                    int index = (data[src + bit / 8] >> (8 - bpc - bit % 8) & mask) * OutputChannels;
                    // An index beyond the palette leaves that pixel at zero.
                    if (index + OutputChannels > Palette.Length)
                        continue;
                    int dst = (row * width + x) * OutputChannels;
                    for (int k = 0; k < OutputChannels; k++)
                        result[dst + k] = Palette[index + k];
                }
            }
            return result;
        }
    }
}
