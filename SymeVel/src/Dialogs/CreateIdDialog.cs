/*
 * Collects signer details, a validity period and a password in a modal window built entirely in
 * code, then creates a password-protected self-signed certificate file in the application's
 * certificate folder. The constructor lays out the fields with small helpers for labels, text
 * boxes and password boxes. Accept validates the input, derives a file name that is free, and
 * calls the certificate service. Show opens the dialog modally and returns the created file's
 * path, or null when nothing was created.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SymeVel.Controls;
using SymeVel.Core.Signatures;
using SymeVel.Services;

namespace SymeVel.Dialogs;

public sealed class CreateIdDialog : NeonWindow
{
    private readonly TextBox _name, _email, _org;
    private readonly ComboBox _years;
    private readonly PasswordBox _pw1, _pw2;
    private readonly TextBlock _error;
    /// <summary>
    /// Assigned only after the certificate file was written, so it stays null on cancel, which Show
    /// turns into a null return.
    /// </summary>
    private string? _path;

    private CreateIdDialog()
    {
        Title = "Neue digitale ID erstellen";
        var root = new StackPanel { Width = 440 };
        var intro = new TextBlock
        {
            Text = "Erstellt ein persönliches Zertifikat zum digitalen Signieren. Es wird kennwortgeschützt im Datenordner von SymeVel gespeichert (bei der portablen Version neben der exe).",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 6)
        };
        intro.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        root.Children.Add(intro);

        _name = Field(root, "Name (wird als Unterzeichner angezeigt)", Environment.UserName);
        _email = Field(root, "E-Mail (optional)", "");
        _org = Field(root, "Organisation (optional)", "");
        root.Children.Add(Lbl("Gültigkeit"));
        // Index 2 preselects five years; Accept maps the selected index back to a year count.
        _years = new ComboBox { ItemsSource = new[] { "1 Jahr", "3 Jahre", "5 Jahre", "10 Jahre" }, SelectedIndex = 2, Height = 30 };
        root.Children.Add(_years);
        root.Children.Add(Lbl("Kennwort"));
        _pw1 = Pw();
        root.Children.Add(_pw1);
        root.Children.Add(Lbl("Kennwort wiederholen"));
        _pw2 = Pw();
        root.Children.Add(_pw2);
        _error = new TextBlock { Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _error.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
        root.Children.Add(_error);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        var ok = new Button { Content = "Erstellen", IsDefault = true };
        ok.SetResourceReference(StyleProperty, "PrimaryButton");
        ok.Click += (_, _) => Accept();
        var cancel = new Button { Content = "Abbrechen", IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        root.Children.Add(buttons);
        Content = root;
        Loaded += (_, _) => { _name.Focus(); _name.SelectAll(); };
    }

    private TextBlock Lbl(string text)
    {
        var t = new TextBlock { Text = text, Margin = new Thickness(0, 10, 0, 4), FontSize = 12 };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        return t;
    }

    private TextBox Field(StackPanel root, string label, string value)
    {
        root.Children.Add(Lbl(label));
        var tb = new TextBox { Text = value };
        root.Children.Add(tb);
        return tb;
    }

    private PasswordBox Pw()
    {
        var pb = new PasswordBox { MinHeight = 30, Padding = new Thickness(6, 4, 6, 4) };
        pb.SetResourceReference(Control.BackgroundProperty, "Bg0");
        pb.SetResourceReference(Control.ForegroundProperty, "Text");
        pb.SetResourceReference(Control.BorderBrushProperty, "LineBright");
        pb.SetResourceReference(PasswordBox.CaretBrushProperty, "Accent");
        return pb;
    }

    private void Accept()
    {
        // Shows the message but keeps the dialog open, because every caller returns right after
        // it.
        void Err(string t) { _error.Text = t; _error.Visibility = Visibility.Visible; }

        if (string.IsNullOrWhiteSpace(_name.Text)) { Err("Bitte einen Namen angeben."); return; }
        // The length rule is checked on the first box only; the second box just has to match it
        // exactly.
        if (_pw1.Password.Length < 4) { Err("Das Kennwort muss mindestens 4 Zeichen lang sein."); return; }
        if (_pw1.Password != _pw2.Password) { Err("Die Kennwörter stimmen nicht überein."); return; }

        // Indexes 0, 1 and 3 give 1, 3 and 10 years; index 2 and any other value, including -1
        // when nothing is selected, fall back to 5.
        int years = _years.SelectedIndex switch { 0 => 1, 1 => 3, 3 => 10, _ => 5 };
        // Characters not allowed in file names become underscores, so "A/B" yields "A_B.pfx"; the
        // certificate itself still gets the trimmed name with no characters replaced.
        var safeName = string.Concat(_name.Text.Trim().Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // If "Team.pfx" and "Team (2).pfx" already exist, the loop below settles on "Team
        // (3).pfx".
        var path = Path.Combine(AppPaths.CertificatesDir, safeName + ".pfx");
        // Doppelten vermeiden.
        int i = 2;
        while (File.Exists(path)) path = Path.Combine(AppPaths.CertificatesDir, $"{safeName} ({i++}).pfx");

        try
        {
            // The finally block clears the wait cursor again even when creation throws.
            Mouse.OverrideCursor = Cursors.Wait;
            CertificateService.CreateSelfSigned(_name.Text.Trim(), _email.Text.Trim(), _org.Text.Trim(), years, _pw1.Password, path);
            _path = path;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The dialog stays open with the exception message, so the user can change the input
            // and try again.
            Err("Die ID konnte nicht erstellt werden: " + ex.Message);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    public static string? Show(Window owner)
    {
        var dlg = new CreateIdDialog { Owner = owner };
        return dlg.ShowDialog() == true ? dlg._path : null;
    }
}
