/*
 * Exercises signing from the app window: typed, drawn and scanned handwritten signatures saved to
 * the library, date, name and check-mark stamps, and digital IDs created, imported and used to
 * sign a signature field, plus direct checks of the verifier. UI tests open a PDF through Open,
 * which installs the picker proxy and waits for layout, then drive dialogs through the dialog
 * host's top card and its accept and cancel calls. File pickers are answered through the static
 * Answers map, keyed by picker title and used once. Results are checked in saved bytes with
 * PDFium, in the signature library and in the signatures list.
 */
using System.Collections;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using SymeVel.App;
using SymeVel.App.Dialogs;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;
using SymeVel.Core.Signatures;
using SymeVel.Core.Writing;
using Xunit;
using static SymeVel.Tests.AppHarness;

namespace SymeVel.Tests;

/// <summary>Handwritten signatures with date, name and check mark; digital IDs, signing and checking.</summary>
public class SigningTests
{
    /// <summary>
    /// Temporary directory for this test instance's PDFs, images and IDs.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("symevel-signing").FullName;

    [AvaloniaFact]
    public void TypedSignatureDateNameAndCheckMarkAreSavedIntoThePdf()
    {
        var file = Pdf("vertrag.pdf");
        var (window, view) = Open(file);
        var session = Get<PdfSession>(view, "_session");

        // A null widget means no target field; the task runs until the signature panel is
        // accepted.
        var create = (Task)Call(view, "CreateSignatureAsync", (FormWidget?)null)!;
        var panel = Find<SignaturePanel>(TopDialog(view));
        // Tab index 1 is the typed signature, drawn from the name entered here.
        Get<TabControl>(panel, "_tabs").SelectedIndex = 1;
        Get<TextBox>(panel, "_typeName").Text = "Erika Muster";
        Dialogs(view).AcceptTop();
        Assert.True(Pump(() => create.IsCompleted));
        // The library is read back from storage; the new entry must carry the default name
        // Unterschrift as a full signature, not initials.
        Assert.Contains(SignatureLibrary.Load(), s => s.Name == "Unterschrift" && !s.IsInitials);
        // After creation the signature must be placed where the next page click lands.
        ClickOnPage(window, view, 150, 150);

        // Each insert call arms a tool and the following click places the item: date at (300,
        // 200), name at (300, 250), check mark at (450, 200).
        Call(view, "InsertDate");
        ClickOnPage(window, view, 300, 200);
        // The name insert asks in a dialog first; accepted unchanged, the saved text must still
        // hold the name typed for the signature.
        var name = (Task)Call(view, "InsertNameAsync")!;
        Assert.True(Pump(() => Dialogs(view).HasOpenDialog));
        Dialogs(view).AcceptTop();
        Assert.True(Pump(() => name.IsCompleted));
        ClickOnPage(window, view, 300, 250);
        Call(view, "InsertCheck");
        ClickOnPage(window, view, 450, 200);

        // The save result is not asserted; the checks read the file back instead.
        Run(() => (Task<bool>)Call(view, "SaveDocumentAsync", false)!);
        using var saved = PdfiumDocument.Load(File.ReadAllBytes(file));
        var text = saved.GetText(0).Text;
        // The date stamp uses today's date formatted dd.MM.yyyy.
        Assert.Contains(DateTime.Today.ToString("dd.MM.yyyy"), text);
        Assert.Contains("Erika Muster", text);
        Assert.Contains("✓", text);
        // Exactly one image object in the session is marked as a signature, and the saved bytes
        // must contain an /Image entry.
        Assert.Single(session.Pages[0].Objects.OfType<ImageObject>(), i => i.IsSignature);
        Assert.Contains("/Image", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(file)));
        window.Close();
    }

    [AvaloniaFact]
    public void DrawnAndImageSignaturesStayInTheLibraryAfterARestartUntilRemoved()
    {
        var file = Pdf("bild.pdf");
        var (window, view) = Open(file);

        // Drawn with the mouse, kept as initials.
        var create = (Task)Call(view, "CreateSignatureAsync", (FormWidget?)null)!;
        var panel = Find<SignaturePanel>(TopDialog(view));
        var pad = Find<SignaturePad>(panel);
        Pump();
        // Points are translated from the pad to window coordinates; the loop moves 20 right per
        // step and alternates 30 and 0 down, so the stroke zigzags 200 wide.
        var p0 = pad.TranslatePoint(new Point(30, 60), window)!.Value;
        window.MouseDown(p0, MouseButton.Left);
        for (int i = 1; i <= 10; i++) window.MouseMove(p0 + new Point(i * 20, i % 2 * 30));
        window.MouseUp(p0 + new Point(200, 0), MouseButton.Left);
        // Saved as initials under the name Gezeichnet.
        Get<RadioButton>(panel, "_kindInit").IsChecked = true;
        Get<TextBox>(panel, "_saveName").Text = "Gezeichnet";
        Dialogs(view).AcceptTop();
        Assert.True(Pump(() => create.IsCompleted));
        // Accepting a new signature must leave the viewer in the image placement tool.
        Assert.Equal(ToolMode.PlaceImage, Get<DocumentView>(view, "Viewer").Tool);

        // From a scanned image; the white paper becomes transparent.
        var scan = Path.Combine(_dir, "scan.png");
        // A 300 by 100 white image with one thick black diagonal from (20, 80) to (280, 20) serves
        // as the scan.
        using (var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(300, 100)))
        {
            using (var dc = bmp.CreateDrawingContext())
            {
                dc.FillRectangle(Avalonia.Media.Brushes.White, new Rect(0, 0, 300, 100));
                dc.DrawLine(new Avalonia.Media.Pen(Avalonia.Media.Brushes.Black, 6), new Point(20, 80), new Point(280, 20));
            }
            bmp.Save(scan);
        }
        // The next picker titled Bild der Unterschrift returns this file once.
        PickerStandIn.Answers["Bild der Unterschrift"] = scan;
        create = (Task)Call(view, "CreateSignatureAsync", (FormWidget?)null)!;
        panel = Find<SignaturePanel>(TopDialog(view));
        Get<TabControl>(panel, "_tabs").SelectedIndex = 2;
        Get<TextBox>(panel, "_saveName").Text = "Scan";
        // The chooser button is found by its caption and clicked by raising Click directly;
        // _imageBytes being set shows the picked image was read.
        panel.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == "Bild auswählen …")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(Pump(() => Get<byte[]?>(panel, "_imageBytes") is not null));
        Dialogs(view).AcceptTop();
        Assert.True(Pump(() => create.IsCompleted));
        window.Close();

        // After a restart both are in the library card.
        (window, view) = Open(file);
        // Read after reopening the app, so both entries must have been stored, not only held in
        // memory.
        var library = SignatureLibrary.Load();
        var scanned = library.Single(s => s.Name == "Scan");
        // The scan keeps its 300 by 100 pixel size and is a full signature.
        Assert.Equal((300, 100, false), (scanned.PixelWidth, scanned.PixelHeight, scanned.IsInitials));
        Assert.True(library.Single(s => s.Name == "Gezeichnet").IsInitials);
        // Pixel (5, 5) is white paper and must be fully transparent; (150, 50) lies on the line,
        // since y = 80 − 60 × 130 / 260 = 50, and must stay opaque.
        using (var png = SkiaSharp.SKBitmap.Decode(scanned.ImagePath))
            Assert.Equal((0, 255), (png.GetPixel(5, 5).Alpha, png.GetPixel(150, 50).Alpha));
        // Library entries appear as buttons in the properties host and are identified by their
        // tooltips.
        var tips = Get<StackPanel>(view, "PropertiesHost").GetLogicalDescendants().OfType<Button>().Select(b => ToolTip.GetTip(b) as string).ToList();
        Assert.Contains("Scan – antippen zum Platzieren", tips);
        Assert.Contains("Gezeichnet – antippen zum Platzieren", tips);

        // Removing asks first; the delete click does not also pick the signature.
        var choose = (Task)Call(view, "ChooseSignatureAsync")!;
        // Each chooser row is a button with class row holding the signature's name and its own
        // delete button.
        Assert.True(Pump(() => Dialogs(view).HasOpenDialog));
        var row = TopDialog(view).GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("row")
            && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Scan"));
        // Only the delete button receives Click, so the row itself is not chosen.
        row.GetLogicalDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == "Löschen")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(Pump(() => Find<TextBlock>(TopDialog(view), t => t.Text?.Contains("„Scan“ löschen?") == true) is not null));
        Dialogs(view).AcceptTop();
        // Waits for the choose task to finish while a dialog is still open, then cancels that
        // dialog.
        Assert.True(Pump(() => choose.IsCompleted && Dialogs(view).HasOpenDialog));
        Dialogs(view).CancelTop();
        Pump();
        Assert.DoesNotContain(SignatureLibrary.Load(), s => s.Name == "Scan");
        // Removal deletes the image file with the library entry, and no signature is picked: the
        // tool is not image placement.
        Assert.False(File.Exists(scanned.ImagePath));
        Assert.NotEqual(ToolMode.PlaceImage, Get<DocumentView>(view, "Viewer").Tool);
        Assert.False(Dialogs(view).HasOpenDialog);
        window.Close();
    }

    [AvaloniaFact]
    public void InitialsAndSignatureDifferInNameSizeAndRememberedAuthor()
    {
        var file = Pdf("paraphe.pdf");
        var (window, view) = Open(file);
        var settings = Get<AppSettings>(view, "_settings");
        // A lower-case author name; the initials built from it must come out upper-case with a dot
        // after each letter.
        settings.AuthorName = "anna maria schulz";
        // The panel is built directly with the app's settings and an image picker that returns
        // null.
        var panel = new SignaturePanel(settings, () => Task.FromResult<SignaturePanel.PickedImage?>(null));
        Get<TabControl>(panel, "_tabs").SelectedIndex = 1;

        Get<RadioButton>(panel, "_kindInit").IsChecked = true;
        // Switching to initials fills the typed name with the initials and the save name with
        // Initialen.
        Assert.Equal(("A.M.S.", "Initialen"), (Get<TextBox>(panel, "_typeName").Text, Get<TextBox>(panel, "_saveName").Text));
        var (initials, _) = panel.Build();
        Assert.True(initials!.IsInitials);
        Assert.Equal("anna maria schulz", settings.AuthorName);   // initials never replace the name

        // A save name typed by hand must survive the switch back to a signature, and building a
        // signature stores its typed name as the author.
        Get<TextBox>(panel, "_saveName").Text = "Meine";          // a name of one's own survives the switch
        Get<RadioButton>(panel, "_kindSig").IsChecked = true;
        Get<TextBox>(panel, "_typeName").Text = "Anna Schulz";
        var (signature, _) = panel.Build();
        Assert.Equal(("Meine", false), (signature!.Name, signature.IsInitials));
        Assert.Equal("Anna Schulz", settings.AuthorName);

        // Placed with one click: initials 60 pt wide, a signature 150 pt.
        var session = Get<PdfSession>(view, "_session");
        // Each entry is added to the library and placed with one click at (200, 300); the newest
        // image must be 60 wide for initials and 150 for the signature, within 1.
        foreach (var (sig, width) in new[] { (initials, 60.0), (signature, 150.0) })
        {
            Call(view, "PlaceSavedSignature", SignatureLibrary.Add(sig.Png, sig.PixelWidth, sig.PixelHeight, sig.Name, sig.IsInitials));
            ClickOnPage(window, view, 200, 300);
            Assert.Equal(width, session.Pages[0].Objects.OfType<ImageObject>().Last().Bounds.Width, 1);
        }
        window.Close();
    }

    [AvaloniaFact]
    public void NewIdAndImportedPfxSignIntoTheFieldAndTheCheckSeesALaterSave()
    {
        var file = Path.Combine(_dir, "feld.pdf");
        // A text PDF with one empty signature field, 200 by 60 at (160, 600), written to disk
        // before the app opens it.
        using (var s = PdfSession.FromBytes(TestPdf.WithText("Vertrag"), "feld.pdf"))
        {
            var f = new FormField { Name = "Unterschrift1", Kind = FormFieldKind.Signature };
            f.Widgets.Add(new FormWidget(f, s.Pages[0]) { Bounds = new RectD(160, 600, 200, 60) });
            s.AddField(f);
            File.WriteAllBytes(file, s.WriteToBytes(new SaveOptions()));
        }
        var (window, view) = Open(file);

        // A new ID: mismatched passwords keep the dialog open.
        var create = (Task)Call(view, "CreateIdAsync")!;
        // Dialog boxes in order: name, mail address, organisation, password, confirmation.
        var boxes = TopDialog(view).GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "Erika Muster"; boxes[1].Text = "erika@example.org"; boxes[2].Text = "Muster GmbH";
        boxes[3].Text = "pass123"; boxes[4].Text = "pass124";
        Dialogs(view).AcceptTop();
        // The mismatch message must be visible while the dialog stays open.
        Assert.NotNull(Find<TextBlock>(TopDialog(view), t => t.Text == "Die Kennwörter stimmen nicht überein." && t.IsVisible));
        boxes[4].Text = "pass123";
        Dialogs(view).AcceptTop();
        // The ID must be stored in the certificate directory under the holder's name with .pfx;
        // polling waits for both the task and the file.
        Assert.True(Pump(() => create.IsCompleted && File.Exists(Path.Combine(CertificateStore.Directory, "Erika Muster.pfx"))));
        Assert.False(Dialogs(view).HasOpenDialog);   // no error shown

        // An imported PFX lands beside it.
        var p12 = Path.Combine(_dir, "max.p12");
        // A self-signed PKCS#12 file made outside the app; Dispose releases the returned
        // certificate.
        CertificateService.CreateSelfSigned("Max Import", "", "", 1, "geheim", p12).Dispose();
        PickerStandIn.Answers["Digitale ID importieren"] = p12;
        Run(() => (Task)Call(view, "ImportIdAsync")!);
        // The import must copy the file into the certificate directory, keeping its file name.
        Assert.Contains(Path.Combine(CertificateStore.Directory, "max.p12"), CertificateStore.List());

        // Clicking the signature field, then "Digital signieren".
        var session = Get<PdfSession>(view, "_session");
        var widget = session.ActiveFields.Single().Widgets[0];
        // Clicking the empty signature field offers choices; the last button whose caption is the
        // digital option is clicked.
        Call(view, "OnSignatureFieldClicked", widget);
        Assert.True(Pump(() => Dialogs(view).HasOpenDialog));
        TopDialog(view).GetLogicalDescendants().OfType<Button>().Last(b => b.GetLogicalDescendants().OfType<TextBlock>()
            .Any(t => t.Text == "Digital signieren (Zertifikat) …")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(Pump(() => Find<ComboBox>(TopDialog(view)) is not null));
        var sign = TopDialog(view);
        var combos = sign.GetLogicalDescendants().OfType<ComboBox>().ToList();
        // The imported ID is listed by its file name without extension.
        combos[0].SelectedIndex = ((IList<string>)combos[0].ItemsSource!).IndexOf("max");
        // The second combo must default to the clicked field as placement.
        Assert.Equal("Im Signaturfeld „Unterschrift1“", combos[1].SelectedItem);
        // The password box is the one with a PasswordChar set.
        var password = sign.GetLogicalDescendants().OfType<TextBox>().First(t => t.PasswordChar != default);
        password.Text = "falsch";
        Dialogs(view).AcceptTop();
        // A wrong password must show the error in the dialog and keep it open.
        Assert.NotNull(Find<TextBlock>(TopDialog(view), t => t.IsVisible && t.Text?.StartsWith("Die digitale ID konnte nicht geöffnet werden") == true));
        password.Text = "geheim";
        sign.GetLogicalDescendants().OfType<AutoCompleteBox>().Single().Text = "Genehmigt";
        // The reason goes into the auto-complete box; the location box is the last plain text box
        // outside any template.
        sign.GetLogicalDescendants().OfType<TextBox>().Last(t => t.PasswordChar == default && t.TemplatedParent is null).Text = "Berlin";
        var signedFile = Path.Combine(_dir, "feld_signiert.pdf");
        // Answers the save picker for the signed copy.
        PickerStandIn.Answers["Signierte PDF speichern"] = signedFile;
        Dialogs(view).AcceptTop();

        // The signed copy is opened and listed once as valid, untrusted (self-signed).
        var list = Get<StackPanel>(view, "SignaturesList");
        // Waits up to 30000 ms for the app to switch to the signed file and list the signature as
        // unchanged but from an untrusted certificate.
        Assert.True(Pump(() => Get<DocumentLocation?>(view, "_location")?.LocalPath == signedFile
            && list.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Unverändert – Zertifikat nicht vertrauenswürdig"), 30000));
        Pump();
        // One entry only, so the signature is not listed twice.
        Assert.Single(list.Children);
        var bytes = File.ReadAllBytes(signedFile);
        // Verifies the saved bytes apart from the UI, using the signatures the session's renderer
        // reports.
        var check = SignatureVerifier.Verify(bytes, Get<PdfSession>(view, "_session").Primary.Renderer.GetSignatures()).Single();
        Assert.Equal(("Max Import", "Genehmigt"), (check.Signer, check.Reason));
        // Latin-1 keeps bytes one to one, so the raw /Location string can be searched for.
        Assert.Contains("/Location(Berlin)", System.Text.Encoding.Latin1.GetString(bytes));
        // The empty field was replaced by the signed one.
        using (var signed = PdfiumDocument.Load(bytes))
            Assert.Single(signed.GetWidgets(0));

        // A change saved into the signed file: warned first, then the check tells the signature broken.
        Call(view, "InsertCheck");
        ClickOnPage(window, view, 400, 200);
        // Saving into a signed file must show a warning first; accepting it lets the save complete
        // with true.
        var save = (Task<bool>)Call(view, "SaveDocumentAsync", false)!;
        Assert.True(Pump(() => Find<TextBlock>(TopDialog(view), t => t.Text?.StartsWith("Dieses Dokument ist digital signiert") == true) is not null));
        Dialogs(view).AcceptTop();
        Assert.True(Pump(() => save.IsCompleted) && save.Result);
        window.Close();
        (window, view) = Open(signedFile);
        list = Get<StackPanel>(view, "SignaturesList");
        // After reopening, the list must report the signature invalid because the document
        // changed.
        Assert.True(Pump(() => list.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Ungültig – Dokument wurde verändert")));
        // A broken signature gets the red cross; only a file extended after signing keeps the warning.
        Assert.Equal(MaterialIconKind.CloseCircle, list.GetLogicalDescendants().OfType<MaterialIcon>().Single().Kind);
        window.Close();
    }

    [Fact]
    public void VerifierTellsAlteredBrokenAndEmptySignatures()
    {
        var pfx = Path.Combine(_dir, "id.pfx");
        using var cert = CertificateService.CreateSelfSigned("Erika Muster", "", "", 1, "pw", pfx);
        using var s = PdfSession.FromBytes(TestPdf.WithText("Vertrag"), "v.pdf");
        // Signing happens inside WriteToBytes when SaveOptions carries a request with the
        // certificate.
        var signed = s.WriteToBytes(new SaveOptions { Signature = new SignatureRequest { Certificate = cert } });
        RawSignature raw;
        // The raw signature is read through a session over the signed bytes and reused for each
        // altered copy.
        using (var d = PdfSession.FromBytes(signed, "s.pdf")) raw = d.Primary.Renderer.GetSignatures().Single();
        Assert.Equal(SignatureStatus.ValidUntrusted, SignatureVerifier.Verify(signed, [raw]).Single().Status);

        // One byte inside the signed range changed: the signature no longer matches.
        var altered = (byte[])signed.Clone();
        // Changes the first V found at or after offset 200 to W.
        int at = Array.IndexOf(altered, (byte)'V', 200);
        altered[at] = (byte)'W';
        Assert.Equal(SignatureStatus.Invalid, SignatureVerifier.Verify(altered, [raw]).Single().Status);

        // A byte range beyond the file, and a signature field without a value.
        var cut = signed[..(signed.Length - 100)];
        // Dropping the last 100 bytes leaves the byte range pointing past the end of the file.
        Assert.Equal(SignatureStatus.Invalid, SignatureVerifier.Verify(cut, [raw]).Single().Status);
        // Keeps the byte range but carries no signature contents: the status must be Unknown
        // rather than Invalid.
        var empty = new RawSignature { ByteRange = raw.ByteRange };
        Assert.Equal(SignatureStatus.Unknown, SignatureVerifier.Verify(signed, [empty]).Single().Status);

        // A protected document is signed and stays protected; the signature covers the encrypted bytes.
        s.Security = new SecurityOptions { UserPassword = "offen" };
        var locked = s.WriteToBytes(new SaveOptions { Signature = new SignatureRequest { Certificate = cert } });
        Assert.Throws<PdfPasswordException>(() => PdfSession.FromBytes(locked, "s.pdf"));
        using (var d = PdfSession.FromBytes(locked, "s.pdf", "offen")) raw = d.Primary.Renderer.GetSignatures().Single();
        // Verification runs over the encrypted bytes as written.
        Assert.Equal(SignatureStatus.ValidUntrusted, SignatureVerifier.Verify(locked, [raw]).Single().Status);
    }

    // ---------- helpers ----------

    private string Pdf(string name)
    {
        // Writes a one-page text PDF under the given name into the test directory.
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, TestPdf.WithText("Vertrag über die Lieferung von Äpfeln"));
        return path;
    }

    /// <summary>Starts the app with <paramref name="file"/> and waits until its first page is laid out.</summary>
    private static (Window Window, MainView View) Open(string file)
    {
        // Installed before Start so the new window's storage provider comes from the proxy
        // factory.
        PickerStandIn.Install();
        var (window, view) = Start(file);
        var viewer = Get<DocumentView>(view, "Viewer");
        // Waits until the first page view has a positive width, not merely until it exists.
        Assert.True(Pump(() => viewer.Session is { } s && viewer.ViewFor(s.Pages[0]) is { Bounds.Width: > 0 }), "Das PDF wurde nicht geöffnet.");
        return (window, view);
    }

    /// <summary>
    /// The app's dialog host, found by name.
    /// </summary>
    private static DialogHost Dialogs(MainView view) => Get<DialogHost>(view, "Dialogs");

    /// <summary>
    /// Waits for a dialog, then takes the last entry of the host's non-public _open list as the
    /// topmost and returns its Card border.
    /// </summary>
    private static Control TopDialog(MainView view)
    {
        Assert.True(Pump(() => Dialogs(view).HasOpenDialog), "Kein Dialog offen.");
        return Get<Border>(Get<IList>(Dialogs(view), "_open").Cast<object>().Last(), "Card");
    }

    /// <summary>
    /// First logical descendant of type T that matches the filter; with no filter the first of that
    /// type.
    /// </summary>
    private static T? Find<T>(Control root, Func<T, bool>? where = null) where T : class =>
        root.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => where?.Invoke(c) ?? true);

    /// <summary>A left click at a point of the first page (in page units).</summary>
    private static void ClickOnPage(Window window, MainView view, double x, double y)
    {
        var viewer = Get<DocumentView>(view, "Viewer");
        var page = Get<PdfSession>(view, "_session").Pages[0];
        // The pointer is moved to the point first, then pressed and released there.
        var at = viewer.ViewFor(page)!.Overlay.TranslatePoint(new Point(x, y), window)!.Value;
        window.MouseMove(at);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Pump();
    }

    /// <summary>Stands in for the system file picker (headless Avalonia has none): an open or save picker with a title
    /// listed in <see cref="Answers"/> answers that path once; every other call goes to the headless platform's own
    /// provider, which cancels (tests of other classes run on the same UI thread).</summary>
    public class PickerStandIn : DispatchProxy
    {
        /// <summary>
        /// Picker title to path; each entry answers one call and is then removed.
        /// </summary>
        public static readonly Dictionary<string, string> Answers = new();
        /// <summary>
        /// The headless platform's no-op provider, created through its non-public constructor; it
        /// answers every call the map does not.
        /// </summary>
        private static readonly IStorageProvider Inner = (IStorageProvider)Activator.CreateInstance(
            typeof(IStorageProvider).Assembly.GetType("Avalonia.Platform.Storage.NoopStorageProvider", true)!, true)!;

        /// <summary>Binds the factory a new TopLevel asks before the platform (AvaloniaLocator.CurrentMutable, left out of
        /// the reference assembly), inside the headless session, which sets up its own locator.</summary>
        public static void Install()
        {
            // CurrentMutable, Bind<IStorageProviderFactory>() and ToConstant are all reached by
            // reflection.
            var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
            var binding = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
            binding.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(Factory)).Invoke(binding, [new Factory()]);
        }

        private sealed class Factory : IStorageProviderFactory
        {
            /// <summary>
            /// Each top level gets a new proxy implementing IStorageProvider.
            /// </summary>
            public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, PickerStandIn>();
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Only open and save pickers whose options carry a title found in Answers are
            // intercepted; Remove makes each answer one-shot.
            if (method!.Name is "OpenFilePickerAsync" or "SaveFilePickerAsync" && args![0] is PickerOptions { Title: { } title }
                && Answers.Remove(title, out var path))
            {
                // An empty file is created first so that a save target resolves to an existing
                // file.
                if (!File.Exists(path)) File.WriteAllBytes(path, []);
                // Result blocks on the inner provider's lookup of the local path.
                var file = Inner.TryGetFileFromPathAsync(new Uri(path)).Result!;
                // Save returns one file and open returns a one-item list, matching each method's
                // task type.
                return method.Name == "SaveFilePickerAsync" ? Task.FromResult<IStorageFile?>(file) : Task.FromResult<IReadOnlyList<IStorageFile>>([file]);
            }
            // Every other call, including unmatched titles and folder pickers, goes to the inner
            // provider.
            return method.Invoke(Inner, args);
        }
    }
}
