/*
 * Provides the main view's German tool labels, the signature chooser, and the placement of saved
 * or new signatures either free on a page or fitted into a form signature field. It also creates
 * and imports digital IDs. Saved signatures come from SignatureLibrary, and every placement needs
 * an open session (_session). Free placement goes through BeginPlaceImage as a PendingImage.
 * Placement in a field adds an ImageObject to the session directly. Dialog results are carried out
 * through locals captured by click handlers and read after the dialog's await returns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Material.Icons;
using Peldevio.Ui;
using SymeVel.App.Dialogs;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using SymeVel.Core.Writing;

namespace SymeVel.App;

public sealed partial class MainView
{
    // ---------------- Werkzeug-Menü / Schnellaktionen ----------------

    private static string ToolLabel(ToolMode t) => t switch
    {
        ToolMode.Hand => "Hand",
        ToolMode.TextSelect => "Text markieren",
        ToolMode.AddText => "Text",
        ToolMode.ReplaceText => "Überschreiben",
        ToolMode.PlaceImage => "Platzieren",
        ToolMode.Ink => "Freihand",
        ToolMode.Rectangle => "Rechteck",
        ToolMode.Ellipse => "Ellipse",
        ToolMode.Line => "Linie",
        ToolMode.Arrow => "Pfeil",
        ToolMode.Highlight => "Hervorheben",
        ToolMode.Underline => "Unterstreichen",
        ToolMode.StrikeOut => "Durchstreichen",
        ToolMode.Whiteout => "Abdecken",
        ToolMode.Note => "Kommentar",
        ToolMode.Stamp => "Stempel",
        ToolMode.FieldText => "Textfeld",
        ToolMode.FieldMultiline => "Mehrzeilig",
        ToolMode.FieldCheckBox => "Kontrollkästchen",
        ToolMode.FieldRadio => "Optionsfeld",
        ToolMode.FieldCombo => "Auswahlliste",
        ToolMode.FieldList => "Listenfeld",
        ToolMode.FieldDate => "Datumsfeld",
        ToolMode.FieldSignature => "Signaturfeld",
        _ => t.ToString(),
    };

    /// <summary>
    /// Builds a preview tile three times as wide as it is tall, showing the signature image scaled
    /// uniformly or, if the image cannot be loaded, the signature's name.
    /// </summary>
    private static Control SignatureTile(SavedSignature s, double height = 46)
    {
        Bitmap? img = null;
        // Any failure to read or decode the file is swallowed, which leaves img null and selects
        // the text fallback.
        try { img = new Bitmap(s.ImagePath); } catch { }
        var tile = new Border
        {
            Height = height, Width = height * 3, CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromRgb(244, 247, 252)),
            Padding = new Thickness(6, 3),
        };
        Control content = img != null
            ? new Image { Source = img, Stretch = Stretch.Uniform }
            : new TextBlock { Text = s.Name, Foreground = Brushes.Black };
        tile.Child = content;
        return tile;
    }

    /// <summary>
    /// Lists saved signatures as clickable rows plus a create entry, then acts once the dialog
    /// closes: either opens the create dialog or starts placing the chosen signature.
    /// </summary>
    private async Task ChooseSignatureAsync()
    {
        if (_session is null) { SetStatus("Bitte zuerst ein PDF öffnen."); return; }
        var sigs = SignatureLibrary.Load();
        // With an empty library there is nothing to choose, so the create dialog opens directly.
        if (sigs.Count == 0) { await CreateSignatureAsync(); return; }
        var panel = new StackPanel { Spacing = 6 };
        // Set by the row and create handlers while the dialog is open, and read only after
        // ShowAsync completes.
        SavedSignature? chosen = null;
        bool create = false;

        foreach (var sig in sigs)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            row.Children.Add(SignatureTile(sig));
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
            info.Children.Add(new TextBlock { Text = sig.Name + (sig.IsInitials ? " (Initialen)" : "") });
            info.Children.Add(new TextBlock { Text = sig.Created.ToString("dd.MM.yyyy"), FontSize = 11.5, Classes = { "mute" } });
            Grid.SetColumn(info, 1);
            row.Children.Add(info);
            var del = UiKit.Tool(MaterialIconKind.DeleteOutline, "Löschen", async () =>
            {
                if (!await Confirm("Unterschrift löschen", "Gespeicherte Unterschrift „" + sig.Name + "“ löschen?")) return;
                SignatureLibrary.Remove(sig);
                // Closes the current list before reopening it, so the rebuilt dialog no longer
                // contains the deleted entry; the outer call then finds neither chosen nor create
                // set and does nothing.
                Dialogs.CancelTop();
                RebuildProperties();
                await ChooseSignatureAsync();
            });
            Grid.SetColumn(del, 2);
            row.Children.Add(del);
            var pick = new Button { Content = row, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            pick.Classes.Add("row");
            // The delete button's click bubbles up to this row button; only a click on the row itself picks.
            pick.Click += (_, e) => { if (e.Source != pick) return; chosen = sig; Dialogs.AcceptTop(); };
            panel.Children.Add(pick);
        }
        // Sets create before accepting so the code after ShowAsync opens the create dialog.
        var newBtn = UiKit.Row(MaterialIconKind.Draw, "Neue Unterschrift erstellen …", null, () => { create = true; Dialogs.AcceptTop(); });
        panel.Children.Add(newBtn);
        await Dialogs.ShowAsync("Unterschrift einfügen", panel, new[] { "Abbrechen" }, -1, 0, null, null, 520, false);
        // Create is checked first, so it wins over any earlier selection.
        if (create) { await CreateSignatureAsync(); return; }
        if (chosen != null) PlaceSavedSignature(chosen);
    }

    /// <summary>
    /// Starts interactive placement of a stored signature; a LoadBytes failure is reported through
    /// RunWithErrors instead of escaping.
    /// </summary>
    private void PlaceSavedSignature(SavedSignature sig)
    {
        if (_session is null) return;
        // Math.Max keeps both pixel sizes at least 1, so a stored size of 0 becomes 1. Initials
        // get a default width of 60, other signatures 150.
        RunWithErrors("Unterschrift laden", () =>
            BeginPlaceImage(new PendingImage
            {
                Data = sig.LoadBytes(),
                PixelWidth = Math.Max(1, sig.PixelWidth),
                PixelHeight = Math.Max(1, sig.PixelHeight),
                IsSignature = true,
                DefaultWidth = sig.IsInitials ? 60 : 150,
            }));
    }

    /// <summary>
    /// Shows the signature editor and, on accept, optionally saves the result, then places it in
    /// the given field or starts free placement.
    /// </summary>
    private async Task CreateSignatureAsync(FormWidget? field = null)
    {
        var panel = new SignaturePanel(_settings, async () =>
        {
            var f = await PickFileAsync("Bild der Unterschrift", ImageType);
            return f is null ? null : new SignaturePanel.PickedImage(f.Name, await ReadAllAsync(f));
        }, false);
        SignatureResult? result = null;
        var choice = await Dialogs.ShowAsync("Unterschrift erstellen", panel,
            new[] { "Übernehmen", "Abbrechen" }, 0, 1, i =>
        {
            // Any button other than "Übernehmen" closes the dialog without building, so result
            // stays null.
            if (i != 0) return true;
            var (built, error) = panel.Build();
            // A build error is shown in the status bar and as a toast, and false is returned so
            // the choice is rejected and result stays unset.
            if (error != null) { SetStatus(error); Dialogs.Toast(error, 3.2); return false; }
            result = built;
            return true;
        }, null, 620, true);
        if (choice != 0 || result == null) return;

        // Saving happens before the session check, so a signature can be stored even when no PDF
        // is open.
        if (result.Save)
        {
            SignatureLibrary.Add(result.Png, result.PixelWidth, result.PixelHeight, result.Name, result.IsInitials);
            RebuildProperties();
        }
        if (_session is null) { SetStatus("Unterschrift gespeichert. Öffnen Sie ein PDF, um sie zu platzieren."); return; }
        if (field != null)
        {
            PlaceSignatureInField(field, result.Png, result.PixelWidth, result.PixelHeight);
            return; // gleichzeitig dort platziert
        }
        BeginPlaceImage(new PendingImage
        {
            Data = result.Png, PixelWidth = result.PixelWidth, PixelHeight = result.PixelHeight,
            IsSignature = true, DefaultWidth = result.IsInitials ? 60 : 150,
        });
    }

    /// <summary>
    /// Offers up to five saved signatures, then "create" and "sign digitally". With three saved
    /// signatures, indices 0–2 place a saved one, 3 creates a new one, 4 signs digitally, and a
    /// negative index means cancel.
    /// </summary>
    private async void OnSignatureFieldClicked(FormWidget widget)
    {
        if (_session is null) return;
        var sigs = SignatureLibrary.Load().Take(5).ToList();
        var items = sigs.Select(s => (MaterialIconKind.StarFourPointsOutline, "Unterschrift „" + s.Name + "“ einsetzen", (string?)null)).ToList();
        items.Add((MaterialIconKind.Draw, "Neue Unterschrift erstellen …", null));
        items.Add((MaterialIconKind.FileSign, "Digital signieren (Zertifikat) …", "Mit einer digitalen ID (PFX)"));
        int c = await Dialogs.ChooseAsync("Unterschreiben", items);
        if (c < 0) return;
        if (c < sigs.Count)
        {
            var s = sigs[c];
            RunWithErrors("Unterschrift laden", () =>
                PlaceSignatureInField(widget, s.LoadBytes(), s.PixelWidth, s.PixelHeight));
        }
        else if (c == sigs.Count)
        {
            await CreateSignatureAsync(widget);
        }
        else
        {
            await SignDigitallyAsync(widget);
        }
    }

    /// <summary>
    /// Fits the signature into the field's box, keeping its aspect ratio, centred and
    /// counter-rotated against the page rotation so it shows upright.
    /// </summary>
    private void PlaceSignatureInField(FormWidget widget, byte[] png, int pw, int ph)
    {
        if (_session is null) return;
        var box = widget.Bounds.Inflate(-2);
        // Example: page rotation 0 gives 0, 90 gives 270, 270 gives 90.
        int rot = (360 - widget.Page.Rotation) % 360;
        bool vertical = rot == 90 || rot == 270;
        // When turned by 90 or 270 the image's width runs along the box's height, so the two
        // extents swap.
        double cellW = vertical ? box.Height : box.Width, cellH = vertical ? box.Width : box.Height;
        double aspect = (double)ph / Math.Max(1, pw);
        // Example: box 200×50 with a 600×200 image gives an aspect of 1/3. Then w = min(200, 150)
        // = 150 and h = 50, so the height limits the size.
        double w = Math.Min(cellW, cellH / aspect), h = w * aspect;
        var img = new SymeVel.Core.Model.ImageObject
        {
            ImageData = png, PixelWidth = pw, PixelHeight = ph, IsSignature = true, Rotation = rot,
            Bounds = SymeVel.Core.Model.EditObject.BoundsFor(box.CenterX, box.CenterY, w, h, rot),
        };
        // Adds the image to the session under the label "Unterschrift einfügen" and selects it in
        // the viewer.
        _session.AddObject(widget.Page, img, "Unterschrift einfügen");
        Viewer.SelectObject(widget.Page, img);
        SetStatus("Unterschrift eingefügt · Speichern nicht vergessen");
    }

    /// <summary>
    /// Collects the name, contact data, password and validity, then writes a self-signed PFX into
    /// the certificate store and remembers it as the last certificate file.
    /// </summary>
    private async Task CreateIdAsync()
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = "Erstellt ein persönliches Zertifikat zum digitalen Signieren. Es wird kennwortgeschützt im Datenordner von SymeVel gespeichert.", Classes = { "dim" }, TextWrapping = TextWrapping.Wrap });
        var name = PropertyField(panel, "Name", _settings.AuthorName);
        var email = PropertyField(panel, "E-Mail (optional)", "");
        var org = PropertyField(panel, "Organisation (optional)", "");
        var pw1 = PasswordField(panel, "Kennwort", "");
        var pw2 = PasswordField(panel, "Kennwort wiederholen", "");
        panel.Children.Add(new TextBlock { Text = "Gültigkeit", Classes = { "dim" }, Margin = new Thickness(0, 6, 0, 0) });
        // Index 2 preselects five years.
        var years = new ComboBox { ItemsSource = new[] { "1 Jahr", "3 Jahre", "5 Jahre", "10 Jahre" }, SelectedIndex = 2 };
        panel.Children.Add(years);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        // Binding to the "Danger" resource makes the error text follow that resource's current
        // value.
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Danger"));
        panel.Children.Add(error);

        int c = await Dialogs.ShowAsync("Neue digitale ID", panel, new[] { "Erstellen", "Abbrechen" }, 0, 1, _ =>
        {
            // A blank or whitespace-only name is rejected. The passwords only need to match each
            // other.
            if (name.Text?.Trim().Length is 0 or null) { error.Text = "Bitte einen Namen angeben."; error.IsVisible = true; return false; }
            if (pw1.Text != pw2.Text) { error.Text = "Die Kennwörter stimmen nicht überein."; error.IsVisible = true; return false; }
            return true;
        }, null, 520, true);
        if (c != 0) return;

        try
        {
            Directory.CreateDirectory(CertificateStore.Directory);
            // Each run of invalid file-name characters splits the name, and the pieces are joined
            // with underscores.
            string safe = string.Join("_", (name.Text ?? "ID").Trim().Split(Path.GetInvalidFileNameChars()));
            string path = Path.Combine(CertificateStore.Directory, safe + ".pfx");
            // Existing files are not overwritten; the name gets a counter instead: "Name.pfx",
            // then "Name (2).pfx", "Name (3).pfx" and so on.
            int n = 2;
            while (File.Exists(path)) path = Path.Combine(CertificateStore.Directory, $"{safe} ({n++}).pfx");
            // Maps the combo index to years. Index 2 and any unexpected index, including -1, fall
            // through to 5.
            int y = years.SelectedIndex switch { 0 => 1, 1 => 3, 3 => 10, _ => 5 };
            // Creating the certificate runs off the UI thread so the dialog stays responsive; the
            // text boxes are read here, on the UI thread.
            string password = pw1.Text ?? "", owner = name.Text!.Trim(), mail = email.Text ?? "", company = org.Text ?? "";
            await Task.Run(() => SelfSignedCertificate.Create(path, password, owner, mail, company, y));
            // Only the file name is stored; the directory is CertificateStore.Directory.
            _settings.LastCertificateFile = Path.GetFileName(path);
            _settings.Save();
            SetStatus("Digitale ID erstellt: " + Path.GetFileName(path));
        }
        catch (Exception ex) { await ShowError("Die digitale ID konnte nicht erstellt werden.\n\n" + ex.Message); }
    }

    /// <summary>
    /// Copies a picked .pfx or .p12 file's bytes unchanged into the certificate store, keeping the
    /// picked file's name.
    /// </summary>
    private async Task ImportIdAsync()
    {
        var type = new FilePickerFileType("Digitale ID") { Patterns = new[] { "*.pfx", "*.p12" }, MimeTypes = new[] { "application/x-pkcs12" } };
        var f = await PickFileAsync("Digitale ID importieren", type);
        if (f is null) return;
        try
        {
            Directory.CreateDirectory(CertificateStore.Directory);
            // Path.GetFileName keeps only the last path segment of the picker's name. A store file
            // with the same name is replaced by WriteAllBytesAsync.
            string target = Path.Combine(CertificateStore.Directory, Path.GetFileName(f.Name));
            await File.WriteAllBytesAsync(target, await ReadAllAsync(f));
            SetStatus("Digitale ID importiert: " + Path.GetFileName(target));
        }
        catch (Exception ex) { await ShowError("Import fehlgeschlagen.\n\n" + ex.Message); }
    }

    /// <summary>
    /// Builds a secondary-style caption with the "dim" class and a 6-unit top margin, the same look
    /// as the "Gültigkeit" label in CreateIdAsync.
    /// </summary>
    internal static TextBlock DimLabel(string t)
    {
        var label = new TextBlock { Text = t, Margin = new Thickness(0, 6, 0, 0) };
        label.Classes.Add("dim");
        return label;
    }
}
