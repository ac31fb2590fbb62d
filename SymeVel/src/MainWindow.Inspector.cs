/*
 * Backs the properties inspector and the signature list of the main window. Every inspector edit
 * goes through ModifyAll, which hands a change to the session for all objects in _toolItems along
 * with a description string, refits text objects and rebuilds the property panel. WireField
 * connects text boxes so that a value is committed on focus loss or Enter only when it differs
 * from the last committed one. RefreshSignatures extracts raw signatures from the session source,
 * verifies them on a worker thread and fills SignatureItems and a summary line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SymeVel.Controls;
using SymeVel.Core.Model;
using SymeVel.Core.Signatures;
using SymeVel.Viewer;

namespace SymeVel;

/// <summary>
/// SymeVel — zeitgemäßer Flat-Design-Editor mit Ribbon, Seitenleiste und Eigenschaften-Inspektor.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Stamp presets, each a label paired with a 24-bit color value.
    /// </summary>
    private static readonly (string Text, uint Color)[] Stamps =
    {
        ("Genehmigt", 0x059669), ("Abgelehnt", 0xDC2626), ("Entwurf", 0x2563EB),
        ("Vertraulich", 0xDC2626), ("Erledigt", 0x059669), ("Geprüft", 0x7C3AED),
        ("Kopie", 0x6B7280), ("Eingegangen", 0x0E7490),
    };

    /// <summary>
    /// Lower-case, dot-prefixed extensions.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

    /// <summary>
    /// Calls the click handler with fresh event args, so signature creation can start without a UI
    /// event.
    /// </summary>
    private void CreateSignature() => OnCreateSignature(this, new RoutedEventArgs());

    /// <summary>
    /// Appends a menu entry with the given click handler to any ItemsControl, such as a menu or a
    /// submenu.
    /// </summary>
    private static void AddItem(ItemsControl target, string header, RoutedEventHandler handler)
    {
        var item = new MenuItem { Header = header };
        item.Click += handler;
        target.Items.Add(item);
    }

    /// <summary>Setzt den Fokus auf das Eingabeelement eines Feld-Widgets.</summary>
    private void FocusFieldWidget(FormWidget w)
    {
        // Without the page in the session, or with widgets hidden on it, there is no editor to
        // focus.
        if (!_session.Contains(w.Page) || !w.Page.ShowWidgets) return;
        var pageView = Viewer.ViewFor(w.Page);
        // Matches by reference, so a distinct but equal widget is not found; a missing page view
        // leaves editor null and nothing is focused.
        var editor = pageView?.FieldElements.OfType<IFieldEditor>()
            .FirstOrDefault(fe => ReferenceEquals(fe.Widget, w));
        if (editor is UIElement ui)
        {
            // For an editor hosted in a Grid, focus goes to its first TextBox; a grid without one
            // is focused itself.
            if (ui is Grid g)
                ui = g.Children.OfType<TextBox>().FirstOrDefault() is { } tb ? tb : ui;
            ui.Focus();
        }
    }

    // ─── Signaturprüfung ────────────────────────────────────────────────
    private async void RefreshSignatures()
    {
        // Cleared before the await, so the list stays empty while verification runs.
        SignatureItems.Clear();
        var src = _session.Source;
        // Image-only sources are skipped unless some page did not come from a scan.
        bool isDocument = src is { IsImageOnly: false } || _session.Pages.Any(p => p.Origin != PageOrigin.Scan);
        var raw = isDocument ? _signatureProvider.Extract(src) : new List<RawSignature>();
        // Verification runs on the thread pool only when there is something to check.
        var checks = raw.Count > 0
            ? await Task.Run(() => SignatureVerifier.Verify(src.Bytes, raw))
            : new List<SignatureCheck>();
        foreach (var item in checks.Select(c =>
        {
            // Only Valid and IntegrityFailed get their own glyph, and every other status,
            // ValidUntrusted included, shows a warning; the tone is a resource key.
            var (glyph, tone) = c.Status switch
            {
                SignatureStatus.Valid => ("✔", "Success"),
                SignatureStatus.IntegrityFailed => ("✖", "Danger"),
                _ => ("⚠", "Warning"),
            };
            // Signer falls back to a 1-based label, so index 0 shows "Signatur 1". Detail joins
            // only the non-null parts: an issuer is listed only when it differs from the signer,
            // and a non-empty issuer equal to the signer gives "selbst signiert".
            return new SignatureListItem
            {
                Glyph = glyph,
                StatusBrush = (Brush)FindResource(tone),
                Signer = c.Signer.Length > 0 ? c.Signer : $"Signatur {c.Index + 1}",
                StatusText = c.StatusText,
                Detail = string.Join(" · ", new[]
                {
                    c.SigningTime is { } st ? st.ToString("dd.MM.yyyy HH:mm") : null,
                    c.Reason.Length > 0 ? $"Grund: {c.Reason}" : null,
                    c.Issuer.Length > 0 && c.Issuer != c.Signer ? $"Aussteller: {c.Issuer}" :
                        c.Issuer == c.Signer && c.Issuer.Length > 0 ? "selbst signiert" : null,
                }.Where(x => x != null)),
            };
        }))
            SignatureItems.Add(item);
        // ValidUntrusted counts as valid, e.g. Valid, ValidUntrusted and IntegrityFailed give "3 ·
        // 2 gültig".
        SignaturesSummaryText.Text = checks.Count == 0
            ? (isDocument ? "Keine Signaturen" : "Kein signierbares Dokument")
            : $"{checks.Count} · {checks.Count(c => c.Status is SignatureStatus.Valid or SignatureStatus.ValidUntrusted)} gültig";
    }

    /// <summary>Gemeinsame Wiring-Basis: commit läuft auf Verlassen/Enter.</summary>
    private void WireField(TextBox tb, Action<string> commit, bool multiline = false)
    {
        // Holds the last committed text per box, starting with its text at wiring time.
        string last = tb.Text;
        void Commit()
        {
            // Enter commits and then moves focus, which fires LostKeyboardFocus; this check stops
            // a second commit.
            if (tb.Text == last) return;
            last = tb.Text;
            commit(tb.Text);
        }
        tb.LostKeyboardFocus += (_, _) => Commit();
        tb.KeyDown += (_, e) =>
        {
            // Enter in a multiline box is not handled here, and Escape restores the last committed
            // value without committing.
            if (e.Key == Key.Enter && !multiline) { Commit(); Viewer.Focus(); e.Handled = true; }
            if (e.Key == Key.Escape)
            {
                // Escape: Eingabe wieder auf den letzten Wert zurück.
                tb.Text = last;
                Viewer.Focus();
                e.Handled = true;
            }
        };
    }

    // ─── Eigenschaften-Inspektor → Commands ─────────────────────────────
    private void ModifyAll(Action<EditObject> change, string description)
    {
        _session.ModifyObjects(_toolItems.ToList(), o =>
        {
            change(o);
            // Text objects are refitted after every change, since font or border changes can alter
            // their size.
            if (o is TextObject t) Viewer.DocumentFit(t);
        }, description);
        // Rebuilt so the panel shows the stored values, including clamped ones.
        RebuildProperties();
    }

    private void ApplyFontFamily(string v) => ModifyAll(o => { if (o is TextObject t) t.FontFamily = v; }, "Schriftart ändern");
    /// <summary>
    /// Sizes below 1 are ignored.
    /// </summary>
    private void ApplyFontSize(double v) => ModifyAll(o => { if (o is TextObject t && v >= 1) t.FontSize = v; }, "Schriftgröße ändern");
    private void ApplyTextAlign(TextAlign a) => ModifyAll(o => { if (o is TextObject t) t.Align = a; }, "Ausrichtung ändern");
    /// <summary>
    /// A null color is ignored for text, ink, markup and note colors, whereas fill and border
    /// assign null.
    /// </summary>
    private void ApplyTextColor(uint? c) => ModifyAll(o => { if (o is TextObject t && c is { } v) t.Color = v; }, "Textfarbe ändern");
    private void ApplyFill(uint? c) => ModifyAll(o => { if (o is TextObject t) t.Background = c; }, "Hintergrund ändern");
    private void ApplyBorderColor(uint? c) => ModifyAll(o => { if (o is TextObject t) t.BorderColor = c; }, "Rahmen ändern");
    /// <summary>
    /// Clamped to 0.25–20, e.g. 30 becomes 20 and 0 becomes 0.25.
    /// </summary>
    private void ApplyBorderWidth(double v) => ModifyAll(o => { if (o is TextObject t) t.BorderWidth = Math.Clamp(v, 0.25, 20); }, "Rahmenstärke ändern");
    private void ApplyKeepAspect(bool v) => ModifyAll(o => { if (o is ImageObject i) i.KeepAspectRatio = v; }, "Seitenverhältnis");
    private void ApplyInkColor(uint? c) => ModifyAll(o => { if (o is InkObject i && c is { } v) i.Color = v; }, "Farbe ändern");
    private void ApplyInkWidth(double v) => ModifyAll(o => { if (o is InkObject i) i.StrokeWidth = Math.Clamp(v, 0.2, 40); }, "Strichstärke ändern");
    private void ApplyStrokeColor(uint? c) => ModifyAll(
        o => { if (o is ShapeObject s) s.StrokeColor = c ?? ((s.Kind is ShapeKind.Rectangle or ShapeKind.Ellipse) ? null : s.StrokeColor); }, "Linienfarbe ändern");
    private void ApplyShapeWidth(double v) => ModifyAll(o => { if (o is ShapeObject s) s.StrokeWidth = Math.Clamp(v, 0.2, 40); }, "Strichstärke ändern");
    private void ApplyShapeFill(uint? c) => ModifyAll(o => { if (o is ShapeObject s) s.FillColor = c; }, "Füllung ändern");
    private void ApplyMarkupColor(uint? c) => ModifyAll(o => { if (o is MarkupObject m && c is { } v) m.Color = v; }, "Farbe ändern");
    private void ApplyNoteColor(uint? c) => ModifyAll(o => { if (o is NoteObject n && c is { } v) n.Color = v; }, "Farbe ändern");
    private void ApplyNoteText(string v) => ModifyAll(o => { if (o is NoteObject n) n.Text = v; }, "Kommentar bearbeiten");

    /// <summary>
    /// Converts the entered value with Wpf.Pt and passes null for the axis that is not edited.
    /// </summary>
    private void MoveToX(SelectedObject first, double v) => MoveTo(first, Wpf.Pt(v), null);
    private void MoveToY(SelectedObject first, double v) => MoveTo(first, null, Wpf.Pt(v));
    private void ResizeToWidth(SelectedObject first, double v) => ResizeTo(first, Wpf.Pt(v), null);
    private void ResizeToHeight(SelectedObject first, double v) => ResizeTo(first, null, Wpf.Pt(v));

    private void ApplyOpacity(Slider opacity, bool _)
    {
        // Nach Maus- oder Tastatureingabe den Wert des Reglers übernehmen.
        ModifyAll(o => o.Opacity = opacity.Value / 100.0, "Deckkraft ändern");
    }

    /// <summary>
    /// The description follows the direction of the change.
    /// </summary>
    private void ApplyLocked(bool v) => ModifyAll(o => o.Locked = v, v ? "Sperren" : "Entsperren");
}
