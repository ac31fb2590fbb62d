/*
 * Shows a modal dialog that edits a PDF session's descriptive metadata and its password protection
 * settings. The constructor builds the whole layout in code and fills the text boxes, password
 * boxes and permission check boxes from the session's Properties and Security. Accept checks the
 * input, passes changed metadata to SetProperties and replaces Security. It marks the session
 * dirty when the security value changed, then closes the dialog with a true result. The
 * constructor is private, so Show is the only way to open the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using SymeVel.Controls;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;

namespace SymeVel.Dialogs;

public sealed class PropertiesDialog : NeonWindow
{
    private readonly PdfSession _session;
    private readonly TextBox _title;
    private readonly TextBox _author;
    private readonly TextBox _subject;
    private readonly TextBox _keywords;
    private readonly CheckBox _protect;
    private readonly PasswordBox _user;
    private readonly PasswordBox _owner;
    private readonly CheckBox _print;
    private readonly CheckBox _copy;
    private readonly CheckBox _modify;
    private readonly CheckBox _forms;
    private readonly TextBlock _error;

    private PropertiesDialog(PdfSession session)
    {
        _session = session;
        Title = "Dokumenteigenschaften";

        var panel = new StackPanel { Width = 480 };
        var props = session.Properties;

        panel.Children.Add(Caption("BESCHREIBUNG"));
        _title = Field(panel, "Titel", props.Title);
        _author = Field(panel, "Autor", props.Author);
        _subject = Field(panel, "Betreff", props.Subject);
        _keywords = Field(panel, "Stichwörter", props.Keywords);

        var info = new TextBlock { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, FontSize = 11.5 };
        info.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        var primary = session.Primary.Renderer;
        // The PDF version comes from FileVersion as two digits: 17 gives 17 / 10 = 1 and 17 % 10 =
        // 7, so "1.7"; zero or less shows "?". Producer and Creator are appended only when they
        // are non-empty.
        info.Text = $"Datei: {session.DisplayName} · {session.Pages.Count} Seite(n) · PDF {(primary.FileVersion > 0 ? $"{primary.FileVersion / 10}.{primary.FileVersion % 10}" : "?")}"
                  + (props.Producer.Length > 0 ? "\nErzeugt mit: " + props.Producer : "")
                  + (props.Creator.Length > 0 ? " · Anwendung: " + props.Creator : "");
        panel.Children.Add(info);

        panel.Children.Add(Caption("KENNWORTSCHUTZ (AES-256)"));
        // The protection box starts checked only when security already exists with at least one
        // non-empty password.
        var hasPassword = session.Security is not null && (session.Security.UserPassword.Length > 0 || session.Security.OwnerPassword.Length > 0);
        _protect = new CheckBox { Content = "Dokument beim Speichern mit Kennwort schützen", IsChecked = hasPassword };
        panel.Children.Add(_protect);

        var pwPanel = new StackPanel { Margin = new Thickness(22, 6, 0, 0) };
        pwPanel.Children.Add(Lbl("Kennwort zum Öffnen"));
        _user = Pw(session.Security?.UserPassword ?? "");
        pwPanel.Children.Add(_user);
        pwPanel.Children.Add(Lbl("Berechtigungs-Kennwort (optional)"));
        _owner = Pw(session.Security?.OwnerPassword ?? "");
        pwPanel.Children.Add(_owner);

        var perms = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // When the session has no security, each permission starts as allowed.
        _print = Perm(perms, "Drucken", session.Security?.AllowPrint ?? true);
        _copy = Perm(perms, "Kopieren", session.Security?.AllowCopy ?? true);
        _modify = Perm(perms, "Ändern", session.Security?.AllowModify ?? true);
        _forms = Perm(perms, "Formulare ausfüllen", session.Security?.AllowForms ?? true);
        pwPanel.Children.Add(perms);

        panel.Children.Add(pwPanel);
        // The password panel is enabled only while the protection box is checked; the direct call
        // below sets the starting state to match.
        _protect.Click += (_, _) => Update();
        Update();

        _error = new TextBlock { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        _error.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
        panel.Children.Add(_error);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        var ok = new Button { Content = "Übernehmen", IsDefault = true };
        ok.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        ok.Click += (_, _) => Accept();
        var cancel = new Button { Content = "Abbrechen", IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        actions.Children.Add(ok);
        actions.Children.Add(cancel);
        panel.Children.Add(actions);

        Content = panel;

        void Update() => pwPanel.IsEnabled = _protect.IsChecked == true;
    }

    private TextBlock Caption(string text)
    {
        var b = new TextBlock { Text = text, FontSize = 10, Margin = new Thickness(0, 14, 0, 6) };
        b.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        return b;
    }

    private TextBlock Lbl(string text)
    {
        var b = new TextBlock { Text = text, Margin = new Thickness(0, 6, 0, 3), FontSize = 12 };
        b.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        return b;
    }

    /// <summary>
    /// Adds a label and then a text box to root, and returns the box so Accept can read it later.
    /// </summary>
    private TextBox Field(StackPanel root, string label, string value)
    {
        root.Children.Add(Lbl(label));
        var box = new TextBox { Text = value };
        root.Children.Add(box);
        return box;
    }

    private PasswordBox Pw(string value)
    {
        var b = new PasswordBox { MinHeight = 28, Padding = new Thickness(6, 3, 6, 3), Password = value };
        b.SetResourceReference(Control.BackgroundProperty, "Bg0");
        b.SetResourceReference(Control.ForegroundProperty, "Text");
        b.SetResourceReference(Control.BorderBrushProperty, "LineBright");
        b.SetResourceReference(PasswordBox.CaretBrushProperty, "Accent");
        return b;
    }

    private static CheckBox Perm(WrapPanel parent, string text, bool value)
    {
        var b = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 2, 14, 2) };
        parent.Children.Add(b);
        return b;
    }

    private void Accept()
    {
        // Protection needs at least one password; the error text stays visible and the dialog
        // remains open.
        if (_protect.IsChecked == true && _user.Password.Length == 0 && _owner.Password.Length == 0)
        {
            _error.Text = "Bitte mindestens ein Kennwort eingeben.";
            _error.Visibility = Visibility.Visible;
            return;
        }

        var old = _session.Properties;
        // The comparison uses the untrimmed text, while the values written are trimmed.
        if (old.Title != _title.Text || old.Author != _author.Text || old.Subject != _subject.Text || old.Keywords != _keywords.Text)
        {
            // The changed values are set on the clone and passed through SetProperties, not
            // written onto the current Properties object.
            var props = old.Clone();
            props.Title = _title.Text.Trim();
            props.Author = _author.Text.Trim();
            props.Subject = _subject.Text.Trim();
            props.Keywords = _keywords.Text.Trim();
            _session.SetProperties(props);
        }

        var oldSecurity = _session.Security;
        // With protection unchecked, Security stays null only when there was none and the loaded
        // file is not encrypted; otherwise a default SecurityOptions replaces it. With protection
        // checked, a new options object is built from the fields.
        _session.Security = _protect.IsChecked != true
            ? oldSecurity is null && !_session.Primary.Renderer.IsEncrypted ? null : new SecurityOptions()
            : new SecurityOptions
            {
                UserPassword = _user.Password,
                OwnerPassword = _owner.Password,
                AllowPrint = _print.IsChecked == true,
                AllowCopy = _copy.IsChecked == true,
                AllowModify = _modify.IsChecked == true,
                AllowForms = _forms.IsChecked == true,
            };

        // ReferenceEquals catches null to null and an unchanged instance; Equals decides whether a
        // freshly built options object counts as a change.
        if (!ReferenceEquals(oldSecurity, _session.Security) && !Equals(oldSecurity, _session.Security))
            _session.MarkDirty();

        // Setting DialogResult closes the modal window, and ShowDialog in Show then returns.
        DialogResult = true;
    }

    public static void Show(Window owner, PdfSession session)
    {
        // The dialog's result is not returned; changes are written straight to the session in
        // Accept.
        new PropertiesDialog(session) { Owner = owner }.ShowDialog();
    }
}
