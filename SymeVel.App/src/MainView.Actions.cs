/*
 * Builds the main view's About, shortcut, update and form actions. The About dialog is assembled
 * from stacked controls, and its second button starts a manual update check. The update check uses
 * a flag so only one check runs at a time. It asks the user what to do, then either opens the
 * store or downloads the update behind a progress dialog (closing that dialog cancels the
 * download), and finally starts installation. Form actions commit pending edits before they touch
 * the session, and a helper gives picked files a local path.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Material.Icons;
using Peldevio.Ui;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using SymeVel.Core.Updates;

namespace SymeVel.App;

/// <summary>Hauptdatei / Aktionen (aus MainView.cs ausgelagert).</summary>
public sealed partial class MainView
{
    /// <summary>
    /// The dialog returns the index of the pressed button: 0 is OK and 1 starts a manual update
    /// check.
    /// </summary>
    private async Task ShowAboutAsync()
    {
        var col = new StackPanel { Spacing = 6 };

        // Logo + Titel
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        // If the logo asset cannot be opened or decoded, the header is shown without the image.
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://SymeVel.App/Assets/logo.png"));
            head.Children.Add(new Image
            {
                Source = new Bitmap(stream),
                Width = 68,
                Height = 68,
            });
        }
        catch { /* Logo optional */ }

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { FontSize = 26, LetterSpacing = 2 };
        // The title is made of two runs: the first is semi-bold in the palette accent colour, the
        // second is light.
        title.Inlines!.Add(new Avalonia.Controls.Documents.Run("PELDEVIO") { FontWeight = FontWeight.SemiBold, Foreground = Palette.Brush("Accent") });
        title.Inlines!.Add(new Avalonia.Controls.Documents.Run("PDF") { FontWeight = FontWeight.Light });
        titles.Children.Add(title);
        titles.Children.Add(new TextBlock { Text = $"Version {UpdateService.DisplayVersion} · {Platform.Current.Name}", Classes = { "dim" } });
        head.Children.Add(titles);
        col.Children.Add(head);

        // Hinweis auf die Firma (nur wenn ein Firmenname gesetzt ist)
        if (CompanyBranding.CompanyName.Length > 0)
            col.Children.Add(new TextBlock { Text = $"Für {CompanyBranding.CompanyName} · Gebaut von GalvoVel", Classes = { "accent" }, Margin = new Thickness(0, 8, 0, 0) });

        col.Children.Add(new TextBlock
        {
            Text = "PDF-Editor für Linux und Android: PDFs ansehen, durchsuchen, Formulare ausfüllen und erstellen, unterschreiben (handschriftlich und digital mit Zertifikat), Text und Bilder einfügen, kommentieren, Seiten drehen, sortieren, zusammenführen und aufteilen.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        });
        col.Children.Add(new TextBlock
        {
            Text = $"Einstellungen, Unterschriften und digitale IDs: {Platform.Current.DataDirectory}\n\nVerwendete Bibliotheken: PDFium (BSD), PDFsharp (MIT), ClosedXML (MIT), Avalonia (MIT), Material Design Icons (Apache 2.0), Schriften Liberation, Inter, Great Vibes, Dancing Script (SIL OFL 1.1).",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Classes = { "mute" },
            Margin = new Thickness(0, 6, 0, 0)
        });

        // Gültige Lizenz zeigen
        if (Platform.Current.RequiresLicense)
        {
            // License details appear only when a license exists and is valid; the label and expiry
            // are appended only when they are set.
            var lic = License.Current();
            if (lic != null && lic.Valid)
                col.Children.Add(new TextBlock
                {
                    Text = $"Lizenz: PeldevioOffice für Android · {lic.Company}{(lic.Label != null ? $" ({lic.Label})" : "")} · Schlüssel {lic.Key}" + (lic.Expires != null ? $" · gültig bis {lic.Expires}" : ""),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Classes = { "dim" },
                    Margin = new Thickness(0, 6, 0, 0)
                });
        }

        // Anbieter + Link zur Firmenwebsite
        var byRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        byRow.Children.Add(new TextBlock { Text = "Ein Programm von GalvoVel · ", Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center });
        var web = new Button
        {
            Content = "galvovel.global",
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        // The foreground is bound to the "Accent" resource observable, so it follows later changes
        // to that resource.
        web.Bind(TemplatedControl.ForegroundProperty, web.GetResourceObservable("Accent"));
        web.Click += (_, _) => Platform.Current.OpenUrl("https://galvovel.global");
        byRow.Children.Add(web);
        col.Children.Add(byRow);

        col.Children.Add(new TextBlock { Text = $"© {DateTime.Now.Year} GalvoVel", FontSize = 11, Classes = { "mute" } });

        var auto = new CheckBox
        {
            Content = "Beim Start automatisch nach Updates suchen",
            IsChecked = _settings.CheckUpdatesOnStartup,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // Each toggle saves the settings immediately, whichever dialog button is pressed later; a
        // null check state counts as false.
        auto.IsCheckedChanged += (_, _) =>
        {
            _settings.CheckUpdatesOnStartup = auto.IsChecked ?? false;
            _settings.Save();
        };
        col.Children.Add(auto);

        var pick = await Dialogs.ShowAsync("Über SymeVel", col, new[] { "OK", "Nach Updates suchen" }, minWidth: 520);
        if (pick == 1) await CheckUpdatesAsync(manual: true);
    }

    // ------------------------------------------------------------------
    // Hilfe: Tastenkürzel
    // ------------------------------------------------------------------

    private Task ShowShortcutsAsync() => Dialogs.MessageAsync("Tastenkürzel", """
        Strg+O / S / Umschalt+S – Öffnen / Speichern / Speichern unter · Strg+N – Neu
        Strg+F – Suchen · F3 / Umschalt+F3 – nächster / vorheriger Treffer
        Strg++ / Strg+- / Strg+0 – Zoom · Strg+Mausrad – Zoom an der Maus
        V – Auswählen · H – Hand · T – Text
        Strg+C / X / V – Kopieren / Ausschneiden / Einfügen · Strg+D – Duplizieren · Entf – Löschen
        Pfeiltasten – Auswahl verschieben (Umschalt = 10 pt) · Enter – Text bearbeiten · Esc – Abbrechen
        Strg+Z / Y – Rückgängig / Wiederholen · Pos1 / Ende – erste / letzte Seite
        """);

    // ------------------------------------------------------------------
    // Update
    // ------------------------------------------------------------------

    private async Task CheckUpdatesAsync(bool manual)
    {
        // A second call while a check is running, such as a manual click during the startup check,
        // returns at once; the finally block clears the flag on every exit path.
        if (_updateRunning) return;
        _updateRunning = true;
        try
        {
            UpdateOffer? offer;
            // Network or server failures end the check with an error message, whether the check is
            // manual or automatic.
            try { offer = await UpdateService.CheckAsync(manual); }
            catch (Exception ex)
            {
                await ShowError("Die Update-Prüfung ist fehlgeschlagen. Besteht eine Internetverbindung?\n\nDetails: " + ex.Message);
                return;
            }
            if (offer == null)
            {
                // Only manual checks report that the app is up to date; automatic checks stay
                // silent.
                if (manual)
                    await Dialogs.MessageAsync("Updates", $"SymeVel ist auf dem neuesten Stand (Version {UpdateService.DisplayVersion}).");
                return;
            }

            // Beim automatischen Start überspringbare Version nicht erneut melden
            var key = $"{offer.Version}-{offer.Commit}";
            // The key combines version and commit, so a build with the same version but a
            // different commit is offered again after a skip.
            if (!manual && _settings.SkippedUpdate == key) return;

            // The size is shown in MB with one decimal, so 5,242,880 bytes becomes "5.0 MB"; a
            // size of zero or less leaves the text out.
            var size = offer.Size > 0 ? $" ({offer.Size / 1024.0 / 1024.0:0.0} MB)" : "";
            var install = Platform.Current.UpdatesViaStore ? "In Vise Yard öffnen" : "Jetzt installieren";
            // The skip button exists only for automatic checks, so pick 2 can only occur there.
            var buttons = manual ? new[] { install, "Später" } : new[] { install, "Später", "Überspringen" };
            var pick = await Dialogs.MessageAsync("Neue Version verfügbar",
                $"SymeVel {offer.Label} ist verfügbar{size}.\nInstalliert ist {UpdateService.DisplayVersion}.", DialogKind.Info, buttons);

            // Index 2 is skip: the key is stored so later automatic checks ignore this offer.
            if (pick == 2)
            {
                _settings.SkippedUpdate = key;
                _settings.Save();
                return;
            }
            // Any pick other than install, including "later", ends here.
            if (pick != 0) return;

            // Pakete kommen über den Store
            if (Platform.Current.UpdatesViaStore)
            {
                Platform.Current.OpenStore();
                return;
            }

            // Herunterladen mit Fortschritt
            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 8, 0, 0) };
            var label = new TextBlock { Text = "Lade herunter …", Classes = { "dim" } };
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(label);
            panel.Children.Add(bar);

            var cts = new System.Threading.CancellationTokenSource();
            var dialog = Dialogs.ShowAsync("Update", panel, new[] { "Abbrechen" }, -1);
            // When the progress dialog task completes for any reason, the token is cancelled on
            // the UI context. This is how pressing "Abbrechen" aborts the download.
            dialog.ContinueWith(_ => cts.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());

            string file;
            try
            {
                // Progress values run from 0 to 1, matching the bar's range; 0.42 shows as "42 %".
                file = await UpdateService.DownloadAsync(offer, new Progress<double>(v =>
                {
                    bar.Value = v;
                    label.Text = $"Lade herunter … {v * 100:0} %";
                }), cts.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // The progress dialog is closed before the error is shown.
                Dialogs.CancelTop();
                await ShowError("Das Update konnte nicht geladen werden.\n\nDetails: " + ex.Message);
                return;
            }
            // CancelTop is called only while the progress dialog is still open.
            if (!dialog.IsCompleted) Dialogs.CancelTop();

            string? hint;
            try
            {
                // Offene Arbeit erst sichern
                if (_mobile && !await ConfirmDiscardAsync()) return;
                // The install step returns a message to show, or null for none; an exception is
                // turned into a message, so both cases go through the same dialog.
                hint = await Platform.Current.InstallUpdateAsync(file);
            }
            catch (Exception ex) { hint = "Die Installation konnte nicht gestartet werden.\n\nDetails: " + ex.Message; }
            if (hint != null) await Dialogs.MessageAsync("Update", hint);
        }
        finally { _updateRunning = false; }
    }

    // ------------------------------------------------------------------
    // Ausfüllen / Formulargestaltung
    // ------------------------------------------------------------------

    private void SetDesignMode(bool on)
    {
        // With no document open, the mode does not change; the toggles are refreshed and a hint is
        // shown.
        if (_session == null)
        {
            UpdateToggles();
            SetStatus("Bitte zuerst ein PDF öffnen oder ein neues anlegen.");
            return;
        }
        // Pending edits are committed before switching mode.
        CommitPendingEdits();
        Viewer.DesignMode = on;
        // When design mode is left while a field-creation tool is active, the tool falls back to
        // Select.
        if (!on && ToolInfo.IsFieldTool(Viewer.Tool))
            Viewer.Tool = ToolMode.Select;
        SyncToolButtons();
        SetStatus(on ? "Formular-Designer: Felder anlegen, verschieben und bearbeiten" : "Ausfüllmodus: Felder antippen und ausfüllen");
    }

    private async Task ResetFormAsync()
    {
        // The action does nothing without active fields, and nothing is reset without
        // confirmation.
        if (_session == null || !_session.ActiveFields.Any()) return;
        if (!await Confirm("Formular zurücksetzen", "Alle eingegebenen Werte löschen? (Rückgängig ist möglich)")) return;
        CommitPendingEdits();
        _session.ResetForm();
        SetStatus("Formular zurückgesetzt.");
    }

    /// <summary>
    /// Finds the first required, empty, editable field in page order and focuses it.
    /// </summary>
    private void NextRequired()
    {
        if (_session == null) return;
        CommitPendingEdits();
        // Each field is ranked by the lowest page index among its widgets; widgets on pages not
        // found (-1) are ignored, and a field with no found page sorts last via int.MaxValue. For
        // example, widgets on pages 3 and 1 rank as page 1. Ties are broken by the first widget's
        // Y position.
        var next = _session.ActiveFields
            .Where(f => f.IsRequired && f.IsEmpty && !f.IsReadOnly)
            .OrderBy(f => f.Widgets.Select(w => _session.IndexOf(w.Page)).Where(i => i >= 0).DefaultIfEmpty(int.MaxValue).Min())
            .ThenBy(f => f.Widgets[0].Bounds.Y)
            .ToList();
        if (next.Count == 0)
        {
            SetStatus("Alle Pflichtfelder sind ausgefüllt. ✓");
            return;
        }
        // Design mode is left before focusing, because fields are filled in fill mode.
        if (Viewer.DesignMode) SetDesignMode(false);
        FocusField(next[0]);
        // The status names the field by its tooltip, or by its name when the tooltip is empty.
        SetStatus($"{next.Count} Pflichtfeld(er) offen · „{(next[0].Tooltip.Length > 0 ? next[0].Tooltip : next[0].Name)}“");
    }

    // ------------------------------------------------------------------

    /// <summary>Die Datei muss lokal liegen (Unterschriften, Siegel, ID-Dateien).</summary>
    private static async Task<string?> LocalCopyAsync(IStorageFile file)
    {
        // A file that already has a local path is used in place; otherwise its bytes are read and
        // written to a working-copy path named after the file.
        var localPath = file.TryGetLocalPath();
        if (localPath != null) return localPath;
        var tmp = WorkingCopyPath(file.Name);
        await File.WriteAllBytesAsync(tmp, await ReadAllAsync(file));
        return tmp;
    }
}
