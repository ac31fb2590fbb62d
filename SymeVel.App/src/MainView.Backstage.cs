/*
 * Builds the File backstage overlay of the main view and the dialog for document properties and
 * password protection. ShowBackstage commits pending edits and then builds fresh content into
 * _backstageLayer each time it opens; HideBackstage hides and empties that layer. Each backstage
 * command starts an async operation without awaiting it. The properties dialog reads the session's
 * metadata and security settings. When the user accepts, it writes back only what changed and
 * marks the session dirty, so the next save applies the protection.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Peldevio.Ui;
using SymeVel.App.Services;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;

namespace SymeVel.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Document > Properties, plus password protection that is applied on the next save.
    /// </summary>
    private async Task ShowDocumentPropertiesAsync()
    {
        // Closes the backstage first, since this dialog is opened from it. Without an open session
        // it returns before any dialog is shown.
        HideBackstage();
        if (_session is null) return;
        // Keeps the session in a local variable, so every write after the await goes to the
        // session that was open when the dialog appeared.
        var session = _session;
        var p = session.Properties;

        var panel = new StackPanel { Spacing = 6 };
        var title = PropertyField(panel, "Titel", p.Title);
        var author = PropertyField(panel, "Autor", p.Author);
        var subject = PropertyField(panel, "Thema", p.Subject);
        var keywords = PropertyField(panel, "Stichwörter", p.Keywords);

        var doc = session.Primary.Renderer;
        // The version's tens hold the major digit and its ones the minor digit, so 17 shows as
        // "1.7". A value of zero or less shows "?".
        panel.Children.Add(new TextBlock
        {
            Text = $"{session.Pages.Count} Seite(n) · PDF {(doc.FileVersion > 0 ? $"{doc.FileVersion / 10}.{doc.FileVersion % 10}" : "?")}"
                   + $" · {FormatSize(session.Primary.Bytes.Length)}"
                   + (p.Creator.Length > 0 ? " · erstellt mit " + p.Creator : ""),
            Classes = { "mute" },
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        });

        var currentSecurity = session.Security;
        // The box starts checked only when the existing security holds at least one non-empty
        // password. A security object whose two passwords are both empty counts as unprotected.
        var encrypt = currentSecurity is not null
            && (currentSecurity.UserPassword.Length > 0 || currentSecurity.OwnerPassword.Length > 0);
        var protect = new CheckBox { Content = "Dokument beim Speichern mit Kennwort schützen (AES-256)", IsChecked = encrypt, Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(protect);

        // The password and permission fields stay hidden until protection is checked. Their values
        // are read on accept only if the box is still checked.
        var secPanel = new StackPanel { Spacing = 6, IsVisible = encrypt };
        var user = PasswordField(secPanel, "Kennwort zum Öffnen", currentSecurity?.UserPassword ?? "");
        var owner = PasswordField(secPanel, "Kennwort für Berechtigungen (optional)", currentSecurity?.OwnerPassword ?? "");
        var perms = new WrapPanel();
        // With no existing security, each permission starts as allowed.
        var print = PermissionBox(perms, "Drucken", currentSecurity?.AllowPrint ?? true);
        var copy = PermissionBox(perms, "Kopieren", currentSecurity?.AllowCopy ?? true);
        var modify = PermissionBox(perms, "Ändern", currentSecurity?.AllowModify ?? true);
        var forms = PermissionBox(perms, "Formulare ausfüllen", currentSecurity?.AllowForms ?? true);
        secPanel.Children.Add(new TextBlock { Text = "Erlaubt:", Classes = { "dim" } });
        secPanel.Children.Add(perms);
        panel.Children.Add(secPanel);
        protect.IsCheckedChanged += (_, _) => secPanel.IsVisible = protect.IsChecked == true;

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Danger"));
        panel.Children.Add(error);

        var r = await Dialogs.ShowAsync("Eigenschaften & Kennwort", panel, ["Übernehmen", "Abbrechen"], 0, 1,
            i =>
            {
                if (i == 1) return true;
                return true;
            }, null, 560, true);
        // Only result 0, the "Übernehmen" button, applies anything. Any other result leaves the
        // session untouched.
        if (r != 0)
        {
            return;
        }

        // Edits go into a clone, so the session's current properties object is not changed in
        // place. A null text is stored as an empty string.
        var props = p.Clone();
        props.Title = title.Text ?? "";
        props.Author = author.Text ?? "";
        props.Subject = subject.Text ?? "";
        props.Keywords = keywords.Text ?? "";
        // SetProperties is called only when one of the four edited fields differs. Accepting the
        // dialog unchanged therefore does not flag the metadata as changed.
        if (props.Title != p.Title || props.Author != p.Author
            || props.Subject != p.Subject || props.Keywords != p.Keywords)
        {
            props.Changed = true;
            session.SetProperties(props);
        }

        // An unchecked box yields null, which clears the session's security below.
        SecurityOptions? security = protect.IsChecked == true
            ? new SecurityOptions
            {
                UserPassword = user.Text ?? "",
                OwnerPassword = owner.Text ?? "",
                AllowPrint = print.IsChecked == true,
                AllowCopy = copy.IsChecked == true,
                AllowModify = modify.IsChecked == true,
                AllowForms = forms.IsChecked == true,
            }
            : null;
        // If neither old nor new security exists, nothing is written. Otherwise a new object is
        // assigned and the session is marked dirty, even when the passwords and permissions equal
        // the old ones.
        if (security is not null || currentSecurity is not null)
        {
            session.Security = security;
            session.MarkDirty();
        }

        // Refreshes the title and the properties panel, since the metadata or dirty state may have
        // changed.
        UpdateTitle();
        RebuildProperties();
        SetStatus(security is not null ? "Kennwortschutz wird beim Speichern angewendet." : "Eigenschaften übernommen.");
    }

    private static string FormatSize(long bytes)
    {
        // Shows at most one decimal place: 512 gives "512 B", 1536 gives "1.5 KB", 2048 gives "2
        // KB" and 2621440 gives "2.5 MB". The decimal separator follows the current culture.
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
            _ => $"{bytes / 1024.0 / 1024.0:0.#} MB",
        };
    }

    // --- Backstage ---------------------------------------------------------

    private void ShowBackstage()
    {
        // Commits pending edits before the backstage covers the view, so commands started from it
        // work on the current state.
        CommitPendingEdits();
        // Content is rebuilt on every open, so enabled commands, the document name and the recent
        // list match the current session.
        _backstageLayer.Children.Clear();
        _backstageLayer.Children.Add(BuildBackstage());
        _backstageLayer.IsVisible = true;
    }

    private void HideBackstage()
    {
        // Hiding an already hidden backstage does nothing. Otherwise the built controls are
        // dropped along with the visibility.
        if (!_backstageLayer.IsVisible)
        {
            return;
        }
        _backstageLayer.IsVisible = false;
        _backstageLayer.Children.Clear();
    }

    /// <summary>Shows the command list and the recent-files list side by side on a wide screen,
    /// and stacks them in compact mode.</summary>
    private Control BuildBackstage()
    {
        var page = new Border();
        page.Bind(Border.BackgroundProperty, page.GetResourceObservable("AppBackground"));
        // Decides which document commands are enabled. It is read once per build, which is why the
        // backstage is rebuilt on each open.
        var hasDoc = _session is not null;

        var commands = new StackPanel { Spacing = 2 };
        void Cmd(MaterialIconKind icon, string title, string? detail, Action run, bool enabled = true)
        {
            AddBackstageCommand(commands, icon, title, detail, run, enabled);
        }

        // Each command discards the task it starts, so the click returns at once and the operation
        // runs on its own.
        Cmd(MaterialIconKind.FileDocumentOutline, "Neu", "Leeres A4-Dokument", () => _ = NewAsync());
        Cmd(MaterialIconKind.FolderOpenOutline, "Öffnen …", "PDF, Bilder oder Excel-Tabelle (als Formular)",
            () => _ = OpenAsync());
        Cmd(MaterialIconKind.ContentSave, "Speichern", hasDoc ? DocName : null,
            () => _ = SaveDocumentAsync(false), hasDoc);
        Cmd(MaterialIconKind.ContentSaveMoveOutline, "Speichern unter …", null,
            () => _ = SaveDocumentAsync(true), hasDoc);
        Cmd(MaterialIconKind.Printer, "Fixiert speichern …", "Felder und Anmerkungen fest einbetten",
            () => _ = SaveFlattenedAsync(), hasDoc);
        Cmd(MaterialIconKind.PackageVariantClosed, "Komprimieren …", "Datei verkleinern, z. B. für E-Mails",
            () => _ = CompressAsync(), hasDoc);
        Cmd(MaterialIconKind.Camera, "PDF aus Bildern …", _mobile ? "Fotos zu einem PDF zusammenfassen" : null,
            () => _ = NewFromImagesAsync());
        Cmd(MaterialIconKind.FileTableOutline, "Formular aus Excel …", null,
            () => _ = FormFromExcelAsync(null));
        Cmd(MaterialIconKind.Info, "Eigenschaften & Kennwort …", null,
            () => _ = ShowDocumentPropertiesAsync(), hasDoc);
        // Separates the document commands from the application commands that follow.
        commands.Children.Add(Spacer());
        Cmd(MaterialIconKind.Update, "Nach Updates suchen",
            "Aktuelle Version: " + UpdateService.DisplayVersion, () => _ = CheckUpdatesAsync(true));
        // Shortcuts need a keyboard, which a phone lacks.
        if (!_mobile)
        {
            Cmd(MaterialIconKind.KeyboardOutline, "Tastenkürzel",
                null, () => _ = Dialogs.ShowMarkdownFileAsync("Tastenkürzel", "Shortcuts.md"));
        }
        Cmd(MaterialIconKind.InformationOutline, "Über SymeVel", null, () => _ = ShowAboutAsync());
        // There is nothing to quit on a phone.
        if (!_mobile)
        {
            Cmd(MaterialIconKind.ExitToApp, "Beenden", null, () => _ = QuitAsync());
        }

        var recent = new StackPanel { Spacing = 2 };
        recent.Children.Add(new TextBlock { Text = "ZULETZT VERWENDET", Classes = { "label" }, Margin = new Thickness(12, 4, 0, 8) });
        var items = RecentList();
        // An empty list shows a placeholder line instead of rows.
        if (items.Count == 0)
        {
            recent.Children.Add(new TextBlock { Text = "Noch keine Dateien geöffnet.", Classes = { "mute" }, Margin = new Thickness(12, 0, 0, 0) });
        }
        foreach (var entry in items)
        {
            // The subtitle shows the entry's path, or its Location when Path is null.
            var row = UiKit.Row(MaterialIconKind.FileOutline, entry.Name, entry.Path ?? entry.Location,
                () => _ = OpenRecentAsync(entry));
            recent.Children.Add(row);
        }

        var backBar = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var back = UiKit.Tool(MaterialIconKind.ArrowLeft, "Zurück (Esc)", HideBackstage, null, false);
        DockPanel.SetDock(back, Dock.Left);
        backBar.Children.Add(back);
        backBar.Children.Add(new TextBlock
        {
            Text = "Datei",
            Classes = { "h1" },
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });

        Control body;
        // Compact mode stacks the two cards vertically. Wide mode puts the commands in a 330-pixel
        // column and gives the recent list the remaining width, aligned to the top.
        if (_compact)
        {
            body = new StackPanel { Spacing = 14, Children = { Card(commands), Card(recent) } };
        }
        else
        {
            var wide = new Grid { ColumnDefinitions = new ColumnDefinitions("330,*") };
            wide.Children.Add(Card(commands));
            var recentCard = Card(recent);
            recentCard.Margin = new Thickness(16, 0, 0, 0);
            recentCard.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(recentCard, 1);
            wide.Children.Add(recentCard);
            body = wide;
        }

        // Uses smaller margins in compact mode. MaxWidth keeps the content from stretching across
        // very wide windows.
        var stack = new StackPanel
        {
            Margin = new Thickness(_compact ? 12 : 28, _compact ? 10 : 22),
            MaxWidth = 1100,
            Children =
            {
                backBar,
                body,
            },
        };
        // Disabling horizontal scrolling makes the content fit the window width, so it only
        // scrolls vertically.
        page.Child = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        return page;
    }

    private static Border Card(Control child)
    {
        return new Border { Padding = new Thickness(6), Child = child, Classes = { "card" } };
    }

    private static Control Spacer()
    {
        var line = new Border
        {
            Height = 1,
            Margin = new Thickness(10, 6),
        };
        // Binding to the "Line" resource lets the separator's color follow resource changes such
        // as a theme switch.
        line.Bind(Border.BackgroundProperty, line.GetResourceObservable("Line"));
        return line;
    }

    private async Task QuitAsync()
    {
        // QuitRequested is raised only when ConfirmDiscardAsync returns true. Otherwise the app
        // keeps running.
        if (await ConfirmDiscardAsync())
        {
            QuitRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
