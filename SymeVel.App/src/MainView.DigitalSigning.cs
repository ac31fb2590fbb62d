/*
 * Runs the digital-signing flow for the open session. It first makes sure a signing identity
 * exists. It then builds a dialog for the identity, password, reason, location, placement,
 * signature image and timestamp option. From the choices it works out the page and rectangle for
 * the signature and writes a signed copy to a file the user picks. The local Validate callback
 * runs when a dialog button is pressed and loads the certificate into the captured cert variable,
 * so signing only goes ahead after the password has opened the identity. The signed bytes are then
 * reopened so the signatures panel shows the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Material.Icons;
using Peldevio.Ui;
using SymeVel.App.Services;
using SymeVel.Core.Model;
using SymeVel.Core.Writing;

namespace SymeVel.App;

public sealed partial class MainView : UserControl
{
  // ---------- digital signature ----------

  private async Task SignDigitallyAsync(FormWidget? field)
  {
    // Without an open document there is nothing to sign, and pending edits are committed first so
    // the written bytes contain them.
    if (_session == null) return;
    CommitPendingEdits();
    var session = _session;
    // This is the fallback page for the corner placements: the given field's page, or else the
    // viewer's current page clamped into the page range.
    var page = field?.Page ?? session.Pages[Math.Clamp(Viewer.CurrentPageIndex, 0, session.Pages.Count - 1)];
    // Each widget of an active signature field that lies on a page becomes one placement option
    // below.
    var targetFields = session.ActiveFields
        .Where(f => f.Kind == FormFieldKind.Signature)
        .SelectMany(f => f.Widgets)
        .Where(w => w.Page != null)
        .ToList();

    // The signing identity: choose a stored one, or create / import one.
    var ids = CertificateStore.List();
    if (ids.Count == 0)
    {
      var choice = await Dialogs.MessageAsync("Digital signieren",
          "Es ist noch keine digitale ID vorhanden. Erstellen Sie eine eigene ID oder importieren Sie eine PFX-Datei (z. B. von Ihrem Arbeitgeber oder einer Zertifizierungsstelle).",
          DialogKind.Info, "ID erstellen", "PFX importieren", "Abbrechen");
      if (choice == 0) await CreateIdAsync();
      else if (choice == 1) await ImportIdAsync();
      // The list is read again because the user may have cancelled creating or importing; if there
      // is still no identity, the flow ends.
      ids = CertificateStore.List();
      if (ids.Count == 0) return;
    }

    var box = new StackPanel { Spacing = 6 };
    box.Children.Add(DimLabel("Digitale ID"));
    ComboBox idBox = new() { ItemsSource = ids.Select(Path.GetFileNameWithoutExtension).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
    // This preselects the identity used last time by matching its file name; if none was stored or
    // it is no longer listed, the first entry is used.
    var lastId = _settings.LastCertificateFile is { } last ? ids.FindIndex(p => Path.GetFileName(p) == last) : -1;
    idBox.SelectedIndex = lastId >= 0 ? lastId : 0;
    box.Children.Add(idBox);

    box.Children.Add(DimLabel("Kennwort der digitalen ID"));
    var password = new TextBox { PasswordChar = '•' };
    box.Children.Add(password);

    box.Children.Add(DimLabel("Grund (optional)"));
    AutoCompleteBox reasonBox = new() { Text = _settings.LastSignReason, ItemsSource = new[] { "Ich bin der Verfasser dieses Dokuments", "Ich habe das Dokument geprüft", "Ich stimme zu", "Genehmigt" }, FilterMode = AutoCompleteFilterMode.Contains, MinimumPrefixLength = 0 };
    box.Children.Add(reasonBox);

    box.Children.Add(DimLabel("Ort (optional)"));
    var locationBox = new TextBox { Text = _settings.LastSignLocation };
    box.Children.Add(locationBox);

    box.Children.Add(DimLabel("Darstellung"));
    var placements = new List<(string Label, string Key, FormWidget? Target)>
    {
      ("Sichtbar unten rechts (aktuelle Seite)", "br", null),
      ("Sichtbar unten links (aktuelle Seite)", "bl", null),
      ("Sichtbar oben rechts (aktuelle Seite)", "tr", null),
      ("Unsichtbar (nur in der Signaturliste)", "none", null)
    };
    // Inserting at index 0 puts the field options before the fixed corner choices, in reverse
    // order of targetFields.
    foreach (var w in targetFields)
      placements.Insert(0, ($"Im Signaturfeld „{w.Field.Name}“", "field", w));
    // When signing starts from a specific field, its option is found by reference and preselected;
    // otherwise index 0 is chosen, which is a field option whenever any exist.
    ComboBox appearance = new() { ItemsSource = placements.Select(p => p.Label).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch, SelectedIndex = field != null ? placements.FindIndex(p => ReferenceEquals(p.Target, field)) is var i && i >= 0 ? i : 0 : 0 };
    box.Children.Add(appearance);

    // Saved signature images, for a handwritten picture next to the name.
    var savedImages = SignatureLibrary.Load();
    box.Children.Add(DimLabel(""));
    // Index 0 is the text-only entry, so list index i maps to savedImages[i - 1]; when images
    // exist, the first one is preselected.
    ComboBox imageBox = new()
    {
      ItemsSource = new[] { "(kein Bild – nur Text)" }.Concat(savedImages.Select(s => s.Name)).ToList(),
      HorizontalAlignment = HorizontalAlignment.Stretch,
      SelectedIndex = savedImages.Count > 0 ? 1 : 0
    };
    box.Children.Add(imageBox);

    CheckBox timestamp = new() { Content = "Zeitstempel eines Zeitstempeldienstes einbetten (freetsa.org, Internet nötig)", Margin = new(0, 6, 0, 0) };
    box.Children.Add(timestamp);

    var error = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Danger"));
    box.Children.Add(error);

    X509Certificate2? cert = null;
    // The dialog result is 0 only after Validate succeeded, and only then is cert set.
    var result = await Dialogs.ShowAsync("Digital signieren", box, ["Signieren …", "Abbrechen"], 0, 1, Validate, null, 560, true);
    if (result != 0 || cert == null) return;
    // An expired certificate needs an extra confirmation.
    if (cert.NotAfter < DateTime.Now && !await Confirm("Abgelaufene ID", "Die digitale ID ist abgelaufen. Trotzdem signieren?")) return;

    (string Label, string Key, FormWidget? Target) chosen = placements[Math.Max(0, appearance.SelectedIndex)];
    FormWidget? target = chosen.Key == "field" ? chosen.Target : null;
    // Field placement uses the field's own page and bounds; "none" leaves both null, which gives
    // an invisible signature.
    PageEntry? sigPage = target?.Page ?? (chosen.Key == "none" ? null : page);
    RectD? bounds = target?.Bounds;
    if (target == null && chosen.Key != "none")
    {
      (double w, double h) = page.DisplaySize;
      // For a 595×842 display page the box is 220×70, so bottom-right gives x = 595 − 220 − 36 =
      // 339 and y = 842 − 70 − 36 = 736.
      double bw = Math.Min(220, w * 0.45), bh = 70, margin = 36;
      var x = chosen.Key == "bl" ? margin : w - bw - margin;
      var y = chosen.Key == "tr" ? margin : h - bh - margin;
      // The corners are computed in display coordinates and mapped back through the inverse of
      // PageToDisplay, so the box lands in the displayed corner even on rotated pages.
      Matrix2D f = page.PageToDisplay, inv = f.Invert();
      (double x0, double y0) = inv.Transform(x, y); (double x1, double y1) = inv.Transform(x + bw, y + bh);
      bounds = RectD.FromPoints(x0, y0, x1, y1);
    }

    byte[]? signatureImage = imageBox.SelectedIndex > 0 ? savedImages[imageBox.SelectedIndex - 1].LoadBytes() : null;

    _settings.LastSignReason = (reasonBox.Text ?? "").Trim();
    _settings.LastSignLocation = (locationBox.Text ?? "").Trim();
    // The settings are saved before the file picker, so they are remembered even if the save is
    // cancelled.
    _settings.LastCertificateFile = Path.GetFileName(ids[Math.Max(0, idBox.SelectedIndex)]);
    _settings.Save();

    IStorageFile? file = await PickSaveAsync("Signierte PDF speichern", Path.GetFileNameWithoutExtension(DocName) + "_signiert.pdf", PdfType, "pdf");
    if (file == null) return;
    try
    {
      // The chosen signature field is removed from the session before writing; the request below
      // carries its page and bounds.
      if (target != null) session.DeleteFields([target.Field]);
      SaveOptions opts = CreateSaveOptions();
      opts.Signature = new SignatureRequest
      {
        Certificate = cert,
        Reason = _settings.LastSignReason,
        Location = _settings.LastSignLocation,
        Page = sigPage,
        Bounds = bounds,
        SignatureImage = signatureImage,
        TimestampServer = timestamp.IsChecked == true ? new Uri("http://freetsa.org/tsr") : null
      };
      // Writing runs on a worker thread so the UI stays responsive.
      var bytes = await Task.Run(() => session.WriteToBytes(opts));
      var location = new StorageLocation(file);
      await WriteAsync(location, bytes);
      // The session keeps its existing path as the saved name, or takes the picked file's name if
      // it has none.
      session.MarkSaved(session.FilePath ?? file.Name);
      await OpenBytesAsync(bytes, location);
      ShowSide("Signaturen");
      SetStatus("Digital signiert und gespeichert: " + file.Name);
    }
    catch (Exception ex) { await ShowError("Digital signieren fehlgeschlagen.\n\n" + ex.Message); }

    bool Validate(int button)
    {
      // Only the sign button is validated; cancel always closes the dialog.
      if (button != 0) return true;
      try
      {
        cert = CertificateStore.Load(ids[Math.Max(0, idBox.SelectedIndex)], password.Text ?? "");
        return true;
      }
      catch (Exception ex)
      {
        // Returning false keeps the dialog open and shows why the identity could not be opened.
        error.Text = "Die digitale ID konnte nicht geöffnet werden: " + ex.Message;
        error.IsVisible = true;
        return false;
      }
    }
  }
}
