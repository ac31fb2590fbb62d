/*
 * Builds the inline license-activation screen and runs its two activation paths: account sign-in
 * and product key. The constructor assembles a card whose layout depends on whether the platform
 * offers account sign-in. When it does, the account button and a hidden choice list come first,
 * and key activation becomes a secondary button. Both paths go through SetBusy, which disables the
 * activation buttons while a request runs and also serves as the guard against overlapping
 * requests. A successful activation raises Activated with the returned license info, and every
 * failure goes to the shared error line.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Peldevio.Ui;
using SymeVel.App.Services;

namespace SymeVel.App.Dialogs;

/// <summary>
/// The "enter your license" screen, inline on the launch window.
/// </summary>
public sealed class ActivationPanel : Border {
    /// <summary>
    /// The key box fed by typing, pasting and Enter; its watermark shows the expected shape of five
    /// groups of five characters.
    /// </summary>
    readonly TextBox _key = new() {
        Watermark = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX",
        FontFamily = new FontFamily("monospace"),
        FontSize = 16,
        MinHeight = 46,
        VerticalContentAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Hidden until ShowError runs or the constructor receives a previous error worth showing.
    /// </summary>
    readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false, FontSize = 13 };
    readonly Button _activate;
    /// <summary>
    /// Stays null when account sign-in is unavailable, so SetBusy checks it before use.
    /// </summary>
    readonly Button? _account;
    /// <summary>
    /// Only placed in the layout when account sign-in is available; it is filled when the account
    /// holds several licenses.
    /// </summary>
    readonly StackPanel _choices = new() { Spacing = 8, IsVisible = false };
    readonly ProgressBar _busy = new() { IsIndeterminate = true, IsVisible = false, Height = 4 };

    /// <summary>
    /// Raised once per successful activation from either path, carrying the license info returned
    /// by License.
    /// </summary>
    public event EventHandler<LicenseInfo>? Activated;

    public ActivationPanel(string appName, string previousError) {
        Bind(BackgroundProperty, this.GetResourceObservable("AppBackground"));
        Console.WriteLine($"PeldevioOffice: Geräte-Kennung {License.MyDevice}");
        var card = new Border { MaxWidth = 460, Padding = new Thickness(24, 26), Margin = new Thickness(16), VerticalAlignment = VerticalAlignment.Center, Classes = { "card" } };
        var body = new StackPanel { Spacing = 12 };

        // Read once here; it decides the intro text, the label above the key box, and which button
        // is the primary one.
        bool accountAvailable = Platform.Current.AccountSignInAvailable;

        // If the logo cannot be loaded, the card is simply built without an image.
        try {
            using var stream = AssetLoader.Open(new Uri("avares://SymeVel.App/Assets/logo.png"));
            body.Children.Add(new Image {
                Source = new Bitmap(stream),
                Width = 64,
                Height = 64,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        } catch {
            // The activation screen must not fail because a logo asset could not be loaded.
        }

        body.Children.Add(new TextBlock { Text = "PeldevioOffice aktivieren", Classes = { "h1" } });
        body.Children.Add(new TextBlock {
            Text = (accountAvailable
                ? $"Für {appName} auf Android wird eine PeldevioOffice-Lizenz benötigt. Mit deinem GalvoVel-Konto (Firma oder privat) geht das mit einem Tipp – oder gib einen Produktschlüssel ein. "
                : $"Für {appName} auf Android wird ein Produktschlüssel benötigt. ")
                + "Eine PeldevioOffice-Lizenz gilt für SheetCore, WriteCore, SymeVel, SlideBeam, ViseNotes, ScanGate und VectorSlate – auf diesem Gerät muss nur einmal aktiviert werden. Danach funktioniert alles ohne Internet.",
            TextWrapping = TextWrapping.Wrap,
            Classes = { "dim" }
        });

        if (accountAvailable) {
            // The first account attempt passes no earlier result and no choice; a later call from
            // a choice chip supplies both.
            _account = UiKit.Primary("Mit GalvoVel aktivieren",
                () => ActivateWithAccountAsync(null, null));
            _account.HorizontalAlignment = HorizontalAlignment.Left;
            _account.HorizontalContentAlignment = HorizontalAlignment.Center;
            _account.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(_account);
            body.Children.Add(_choices);
        }

        body.Children.Add(new TextBlock {
            Text = accountAvailable ? "ODER MIT PRODUKTSCHLÜSSEL" : "PRODUKTSCHLÜSSEL",
            Classes = { "label" },
            Margin = new Thickness(0, 6, 0, -4)
        });
        // Uppercase input with suggestions off keeps soft keyboards from changing the key's
        // characters as they are typed.
        TextInputOptions.SetUppercase(_key, true);
        TextInputOptions.SetAutoCapitalization(_key, true);
        TextInputOptions.SetShowSuggestions(_key, false);
        body.Children.Add(_key);

        var paste = UiKit.Ghost("Aus Zwischenablage einfügen",
            () => PasteAsync());
        // Not focusable, so tapping it leaves keyboard focus where it was.
        paste.Focusable = false;
        paste.HorizontalAlignment = HorizontalAlignment.Center;
        body.Children.Add(paste);

        _error.Bind(TextBlock.ForegroundProperty, _error.GetResourceObservable("Danger"));
        // A stored error from an earlier attempt is shown, except the plain not-yet-activated
        // status, which is the normal starting state.
        if (!string.IsNullOrEmpty(previousError) && previousError != "Noch nicht aktiviert.") {
            _error.Text = previousError;
            _error.IsVisible = true;
        }
        body.Children.Add(_error);
        body.Children.Add(_busy);

        // With account sign-in, key activation is a secondary ghost button; without it, key
        // activation is the primary action.
        _activate = accountAvailable
            ? UiKit.Ghost("Mit Schlüssel aktivieren", () => ActivateAsync())
            : UiKit.Primary("Aktivieren", () => ActivateAsync());
        _activate.Focusable = false;
        _activate.HorizontalAlignment = HorizontalAlignment.Left;
        _activate.HorizontalContentAlignment = HorizontalAlignment.Center;
        body.Children.Add(_activate);

        body.Children.Add(new TextBlock {
            Text = "Den Schlüssel erhältst du von deinem Firmen-Administrator (licensing.example). "
                 + $"Gerät: {Platform.Current.DeviceName}",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Classes = { "mute" }
        });

        card.Child = body;
        Child = new ScrollViewer { Content = card };

        // Enter in the key box activates.
        _key.KeyDown += (_, e) => {
            // The returned task is discarded because ActivateAsync catches its own exceptions and
            // reports them through ShowError.
            if (e.Key == Key.Enter) { _ = ActivateAsync(); e.Handled = true; }
        };
    }

    /// <summary>The key as displayed, including composition characters not yet committed.</summary>
    string KeyText() {
        string committed = _key.Text ?? "";
        // Text still being composed by an input method is held by the template's TextPresenter
        // rather than in Text; before the template exists this yields null and only committed text
        // is used.
        string? pre = _key.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault()?.PreeditText;
        if (string.IsNullOrEmpty(pre)) return committed;
        // The caret is clamped to the text length; for example, committed "ABCD", caret 2 and
        // preedit "X" give "ABXCD".
        int caret = Math.Clamp(_key.CaretIndex, 0, committed.Length);
        return committed.Insert(caret, pre);
    }

    async Task PasteAsync() {
        try {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            // A missing clipboard is treated the same as an empty one.
            string? text = clipboard is null ? null : await clipboard.TryGetTextAsync();
            if (string.IsNullOrWhiteSpace(text)) { ShowError("Die Zwischenablage enthält keinen Text."); return; }
            string normalized = License.NormalizeKey(text);
            // If normalization yields nothing, the trimmed raw text is still shown, so the user
            // can see what was pasted and fix it.
            _key.Text = normalized.Length > 0 ? normalized : text.Trim();
            _key.CaretIndex = _key.Text.Length;
            _error.IsVisible = false;
        } catch (Exception ex) {
            ShowError("Einfügen fehlgeschlagen: " + ex.Message);
        }
    }

    void ShowError(string text) { _error.Text = text; _error.IsVisible = true; }

    /// <summary>
    /// The only place the buttons are toggled; both activation methods read _activate.IsEnabled as
    /// their in-flight flag, so it must be disabled while either runs. Choice chips are included,
    /// and starting a request clears the old error.
    /// </summary>
    void SetBusy(bool busy) {
        _activate.IsEnabled = !busy;
        if (_account is not null) _account.IsEnabled = !busy;
        foreach (var b in _choices.Children.OfType<Button>()) b.IsEnabled = !busy;
        _busy.IsVisible = busy;
        if (busy) _error.IsVisible = false;
    }

    /// <summary>
    /// Activates with the GalvoVel account. Only offered where
    /// <see cref="Platform.AccountSignInAvailable"/> is set. When the account holds more
    /// than one license, the options are listed so the user picks one, and the second
    /// call sends it as the choice.
    /// </summary>
    async Task ActivateWithAccountAsync(License.AccountActivation? previous, string? choice) {
        // Shares ActivateAsync's guard, because SetBusy disables _activate on both paths.
        if (!_activate.IsEnabled) return; // one account sign-in at a time
        SetBusy(true);
        try {
            var result = await License.ActivateWithAccountAsync(UpdateService.DisplayVersion, previous, choice);
            // A result carries either license info, which finishes activation, or a list of
            // options to choose from.
            if (result.Info is { } info) {
                Activated?.Invoke(this, info);
                return;
            }
            // Ambiguous: show the account's own licences; pick one and retry. The outer
            // SetBusy(false) re-enables the choices once we're done here.
            _choices.Children.Clear();
            _choices.Children.Add(new TextBlock {
                Text = "Welche Lizenz soll PeldevioOffice nutzen?",
                TextWrapping = TextWrapping.Wrap,
                Classes = { "dim" }
            });
            // Each chip retries with the earlier result and its own reference; for example, a
            // license labelled "Team" with three free seats reads "Team (3 frei)".
            foreach (var (reference, label, free) in result.Options) {
                var chip = UiKit.Ghost($"{label} ({free} frei)",
                    () => ActivateWithAccountAsync(result, reference));
                chip.HorizontalAlignment = HorizontalAlignment.Left;
                _choices.Children.Add(chip);
            }
            _choices.IsVisible = true;
        } catch (AccountSignInException ex) when (ex.Code == "canceled") {
            // User backed out of the account screen - not an error worth shouting about.
        } catch (AccountSignInException ex) {
            // A missing device account gets its own hint toward key entry; any other sign-in
            // failure shows the exception's message.
            ShowError(ex.Code == "no_account"
                ? "Auf diesem Gerät ist kein GalvoVel-Konto angemeldet. " +
                  "Bitte in Vise Yard anmelden oder den Produktschlüssel eingeben."
                : ex.Message);
        } catch (Exception ex) {
            ShowError(ex.Message);
        } finally {
            // This runs after the chips are built, so they end up enabled.
            SetBusy(false);
        }
    }

    async Task ActivateAsync() {
        if (!_activate.IsEnabled) return; // one activation at a time
        SetBusy(true);
        try {
            string raw = KeyText();
            // A key that normalizes to nothing is rejected before any activation request; the
            // message counts ASCII letters and digits, so "ABCDE-12" reports 7.
            if (License.NormalizeKey(raw).Length == 0) {
                // The count tells the user what to check.
                int chars = raw.Count(char.IsAsciiLetterOrDigit);
                throw new InvalidOperationException(chars == 0
                    ? "Bitte den Produktschlüssel eingeben (25 Zeichen, 5 Gruppen zu je 5)."
                    : $"Der Produktschlüssel hat 25 Zeichen (5 Gruppen zu je 5) – erkannt wurden {chars}.");
            }
            // Writes any composed characters back into the box so it shows exactly the key being
            // sent.
            if (_key.Text != raw) _key.Text = raw;
            var info = await License.ActivateAsync(raw, UpdateService.DisplayVersion);
            Activated?.Invoke(this, info);
        } catch (Exception ex) {
            ShowError(ex.Message);
        } finally {
            SetBusy(false);
        }
    }
}
