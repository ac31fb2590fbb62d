/*
 * Builds WPF input controls that sit over the AcroForm widgets of a PDF page and keep them in step
 * with the form model. Create picks an editor class from the field kind, then Place sizes, centres
 * and rotates it onto the widget bounds. FontSizeFor and Background supply the text size and fill
 * that the editors share. Each editor writes user changes through the view's session with
 * SetFieldValue and reloads the field value in SyncFromModel. A _syncing flag in the text, date
 * and combo editors keeps programmatic writes from being committed back or re-handled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SymeVel.Core.Model;

namespace SymeVel.Viewer;

/// <summary>Liefert die passende WPF-Eingabezeile für ein AcroForm-Feld und platziert sie auf der PDF-Fläche.</summary>
public static class FieldEditorFactory
{
    /// <summary>Erstellt (oder <c>null</c> bei nicht darstellbaren/Fremd-Feldern) einen Editor für ein Widget.</summary>
    public static FrameworkElement? Create(DocumentView view, FormWidget w)
    {
        FormField f = w.Field;
        // Hidden widgets and read-only fields get no editor, and the caller receives null.
        if (w.IsHidden || f.IsReadOnly) return null;

        // A text field with a non-empty DateFormat gets the calendar editor. Any kind not listed
        // here maps to null and is dropped by the check below.
        FrameworkElement? el = f.Kind switch
        {
            FormFieldKind.Text => !string.IsNullOrEmpty(f.DateFormat) ? new DateFieldEditor(view, w) : new TextFieldEditor(view, w),
            FormFieldKind.CheckBox => new CheckFieldEditor(view, w, radio: false),
            FormFieldKind.RadioButton => new CheckFieldEditor(view, w, radio: true),
            FormFieldKind.ComboBox => new ComboFieldEditor(view, w),
            FormFieldKind.ListBox => new ListFieldEditor(view, w),
            FormFieldKind.Signature => new SignatureFieldEditor(view, w),
            _ => null,
        };
        if (el is null) return null;

        Place(el, w);
        // Falls back to the field name when the tooltip is null, empty or whitespace.
        el.ToolTip = !string.IsNullOrWhiteSpace(f.Tooltip) ? f.Tooltip : f.Name;
        ToolTipService.SetInitialShowDelay(el, 700);
        return el;
    }

    /// <summary>Platziert den Editor exakt auf das Widget (Seitenkoordinaten).</summary>
    public static void Place(FrameworkElement el, FormWidget w)
    {
        var b = w.Bounds;
        // Folds any angle, negative ones included, into 0..359. For example -90 gives ((-90 % 360)
        // + 360) % 360 = 270.
        int rot = ((w.Rotation % 360) + 360) % 360;
        // At 90 or 270 the element is laid out unrotated with width and height swapped, then
        // turned about its centre. Bounds 20 wide and 100 tall at 90 give an element 100 by 20
        // placed at CenterX-50, CenterY-10, which covers 20 by 100 after turning.
        bool swap = rot is 90 or 270;
        double width = swap ? b.Height : b.Width;
        double height = swap ? b.Width : b.Height;
        // Zero-sized bounds still yield a 1×1 element.
        el.Width = Math.Max(1, width);
        el.Height = Math.Max(1, height);
        // Positions by the centre so that the 0.5,0.5 transform origin coincides with the centre
        // of the bounds.
        Canvas.SetLeft(el, b.CenterX - width / 2);
        Canvas.SetTop(el, b.CenterY - height / 2);
        if (rot != 0)
        {
            el.RenderTransformOrigin = new Point(0.5, 0.5);
            // WPF measures positive angles clockwise, so the negated angle turns the element the
            // other way by the widget rotation.
            el.RenderTransform = new RotateTransform(-rot);
        }
        else el.RenderTransform = Transform.Identity;
    }

    /// <summary>Schriftgröße aus /DA, sonst heuristisch aus der Feldhöhe.</summary>
    public static double FontSizeFor(FormField f, double height)
    {
        // A positive size from the field wins; zero or below falls through to the heuristic.
        if (f.FontSize > 0) return f.FontSize;
        // Multiline fields use 10. Otherwise 68% of the height is clamped to 5..12: height 14
        // gives 9.52, height 30 gives 12 and height 5 gives 5.
        return f.IsMultiline ? 10 : Math.Clamp(height * 0.68, 5, 12);
    }

    /// <summary>Hintergrund-Pinsel je nach Formularfarben-Modus.</summary>
    public static Brush Background(DocumentView view)
        => view.HighlightFields ? (Brush)Application.Current.FindResource("FieldHighlight") : Brushes.Transparent;
}

/// <summary>Einzeiliges/mehrzeiliges Texteingabefeld.</summary>
internal sealed class TextFieldEditor : TextBox, IFieldEditor
{
    private readonly DocumentView _view;
    /// <summary>
    /// True while SyncFromModel writes Text, so Commit and the TextChanged handler ignore that
    /// write.
    /// </summary>
    private bool _syncing;

    public TextFieldEditor(DocumentView view, FormWidget w)
    {
        _view = view;
        Widget = w;
        FormField f = w.Field;

        // A resource reference, not a fixed style, so the style follows later changes to the
        // "PdfFieldTextBox" resource.
        SetResourceReference(StyleProperty, "PdfFieldTextBox");
        FontFamily = Wpf.Font("Arial");
        FontSize = FieldEditorFactory.FontSizeFor(f, w.Bounds.Height);
        Foreground = Wpf.Brush(f.TextColor);
        TextAlignment = f.Align switch { TextAlign.Center => TextAlignment.Center, TextAlign.Right => TextAlignment.Right, _ => TextAlignment.Left };
        if (f.MaxLength > 0) MaxLength = f.MaxLength;
        if (f.IsMultiline) { AcceptsReturn = true; TextWrapping = TextWrapping.Wrap; VerticalContentAlignment = VerticalAlignment.Top; }
        else VerticalContentAlignment = VerticalAlignment.Center;
        // Comb fields with a length limit use a monospaced font so every character takes the same
        // width.
        if (f.IsComb && f.MaxLength > 0) FontFamily = Wpf.Font("Consolas");

        // Runs before the handlers below are attached, so the initial fill triggers none of them.
        SyncFromModel();

        LostKeyboardFocus += (_, _) => Commit();
        GotKeyboardFocus += (_, _) => _view.EnsureVisible(this);
        PreviewKeyDown += OnKey;
        // Refreshes the required marker on user typing. During sync it is skipped because
        // SyncFromModel calls UpdateRequiredMark itself once _syncing is cleared.
        TextChanged += (_, _) => { if (!_syncing) UpdateRequiredMark(); };
    }

    public FormWidget Widget { get; }

    private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape drops the typed text without committing. force bypasses the focus guard so
            // the field value is reloaded even while focused.
            SyncFromModel(force: true);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Enter && !AcceptsReturn)
        {
            // Only single-line fields react here; in multiline fields Enter inserts a line break
            // because AcceptsReturn is set.
            Commit();
            MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
            e.Handled = true;
        }
    }

    private void Commit()
    {
        if (_syncing || _view.Session is null) return;
        string text = Text;
        // For comb fields the text is cut to MaxLength: with MaxLength 5, "123456" becomes
        // "12345".
        if (Widget.Field.IsComb && Widget.Field.MaxLength > 0 && text.Length > Widget.Field.MaxLength)
            text = text[..Widget.Field.MaxLength];
        // The session is called only when the text differs from the stored value.
        if (text != Widget.Field.Value)
            _view.Session.SetFieldValue(Widget.Field, text);
    }

    public void SyncFromModel() => SyncFromModel(false);
    private void SyncFromModel(bool force)
    {
        // force is passed only by the Escape handler.
        if (IsKeyboardFocusWithin && !force) return; // niemals Eingaben überschreiben
        _syncing = true;
        if (Text != Widget.Field.Value) Text = Widget.Field.Value;
        Background = FieldEditorFactory.Background(_view);
        _syncing = false;
        UpdateRequiredMark();
    }

    private void UpdateRequiredMark()
    {
        // Required fields with empty text get a 2.5-wide right border in the "RequiredMark" brush;
        // otherwise the border is removed.
        bool missing = Widget.Field.IsRequired && string.IsNullOrEmpty(Text);
        BorderBrush = missing ? (Brush)Application.Current.FindResource("RequiredMark") : Brushes.Transparent;
        BorderThickness = missing ? new Thickness(0, 0, 2.5, 0) : new Thickness(0);
    }
}

/// <summary>Datumsfeld: Textbox plus Kalender-Popup.</summary>
internal sealed class DateFieldEditor : Grid, IFieldEditor
{
    private readonly DocumentView _view;
    /// <summary>
    /// The grid holds the text box and the calendar button in one cell, with the button
    /// right-aligned over the box.
    /// </summary>
    private readonly TextBox _box;
    private readonly Popup _popup;
    private bool _syncing;

    public DateFieldEditor(DocumentView view, FormWidget w)
    {
        _view = view;
        Widget = w;
        FormField f = w.Field;

        _box = new TextBox
        {
            FontFamily = Wpf.Font("Arial"),
            FontSize = FieldEditorFactory.FontSizeFor(f, w.Bounds.Height),
            Foreground = Wpf.Brush(f.TextColor),
            VerticalContentAlignment = VerticalAlignment.Center,
            TextAlignment = f.Align switch { TextAlign.Center => TextAlignment.Center, TextAlign.Right => TextAlignment.Right, _ => TextAlignment.Left },
        };
        _box.SetResourceReference(StyleProperty, "PdfFieldTextBox");
        Children.Add(_box);

        // Kalender-Schaltfläche rechts im Feld
        double bw = Math.Min(14, w.Bounds.Height);
        // Not focusable, so clicking it leaves keyboard focus in _box.
        Button btn = new()
        {
            Content = "\uE787",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = bw * 0.7, Width = bw, Height = bw,
            MinWidth = 0, MinHeight = 0, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Focusable = false, Opacity = 0.75,
            ToolTip = "Kalender öffnen",
            Template = CreateFlatButtonTemplate(),
            Foreground = Wpf.Brush(0x0B3D91),
            Cursor = Cursors.Hand,
        };
        Children.Add(btn);

        Calendar cal = new() { DisplayDateStart = new DateTime(1900, 1, 1) };
        // StaysOpen false closes the popup on a click outside it, and the popup opens below the
        // whole editor.
        _popup = new Popup { Child = cal, PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        btn.Click += (_, _) =>
        {
            // Preselects the date parsed from the current text. Unparsable text leaves the
            // calendar on its previous selection.
            if (TryParse(_box.Text, out DateTime d)) { cal.SelectedDate = d; cal.DisplayDate = d; }
            _popup.IsOpen = true;
        };
        cal.SelectedDatesChanged += (_, _) =>
        {
            // Picking a date writes it in Format, closes the popup and commits at once.
            if (cal.SelectedDate is { } sel) { _box.Text = sel.ToString(Format); _popup.IsOpen = false; Commit(); }
        };

        // Focus moving into the open calendar skips the commit. The calendar's selection handler
        // commits instead.
        _box.LostKeyboardFocus += (_, _) => { if (!_popup.IsOpen) Commit(); };
        _box.GotKeyboardFocus += (_, _) => _view.EnsureVisible(this);
        _box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Commit();
                _box.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.F4 || (e.Key == System.Windows.Input.Key.Down && Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Alt))
            {
                _popup.IsOpen = true;
                e.Handled = true;
            }
        };

        SyncFromModel();
    }

    private static ControlTemplate CreateFlatButtonTemplate()
    {
        ControlTemplate t = new(typeof(Button));
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.AppendChild(content);
        t.VisualTree = border;
        return t;
    }

    public FormWidget Widget { get; }
    /// <summary>
    /// Uses the field's DateFormat, falling back to "dd.MM.yyyy".
    /// </summary>
    private string Format => !string.IsNullOrEmpty(Widget.Field.DateFormat) ? Widget.Field.DateFormat! : "dd.MM.yyyy";

    /// <summary>
    /// Tries culture-based parsing first, then the exact patterns. If the general parse fails,
    /// "01022024" matches ddMMyyyy as 1 February 2024.
    /// </summary>
    private static bool TryParse(string s, out DateTime d)
        => DateTime.TryParse(s, out d)
           || DateTime.TryParseExact(s.Trim(), new[] { "ddMMyyyy", "ddMMyy", "d.M.yy", "d.M.yyyy", "yyyy-MM-dd" },
                System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out d);

    /// <summary>
    /// Normalises the entry: parsable text is rewritten in Format, while unparsable text is
    /// committed as typed and empty text stays empty. With "dd.MM.yyyy", "1.2.2024" becomes
    /// "01.02.2024".
    /// </summary>
    private void Commit()
    {
        if (_syncing || _view.Session is null) return;
        string text = _box.Text.Trim();
        if (text.Length > 0 && TryParse(text, out DateTime d)) text = d.ToString(Format);
        // The box is rewritten under _syncing so the normalised text shows without a second
        // commit.
        if (text != _box.Text) { _syncing = true; _box.Text = text; _syncing = false; }
        if (text != Widget.Field.Value) _view.Session.SetFieldValue(Widget.Field, text);
    }

    public void SyncFromModel()
    {
        // Has no force variant, so a focused box is never reloaded.
        if (_box.IsKeyboardFocusWithin) return;
        _syncing = true;
        _box.Text = Widget.Field.Value;
        _box.Background = FieldEditorFactory.Background(_view);
        // Unlike the text editor, the required marker is only recomputed here, not while typing.
        bool missing = Widget.Field.IsRequired && string.IsNullOrEmpty(_box.Text);
        _box.BorderBrush = missing ? (Brush)Application.Current.FindResource("RequiredMark") : Brushes.Transparent;
        _box.BorderThickness = missing ? new Thickness(0, 0, 2.5, 0) : new Thickness(0);
        _syncing = false;
    }
}

/// <summary>Ankreuzfeld oder Optionsfeld: zeichnet Häkchen/Punkt auf dem Canvas, Klick wechselt den Zustand.</summary>
internal sealed class CheckFieldEditor : FrameworkElement, IFieldEditor
{
    /// <summary>
    /// Draws itself in OnRender and has no child controls.
    /// </summary>
    private readonly DocumentView _view;
    private readonly bool _radio;

    public CheckFieldEditor(DocumentView view, FormWidget w, bool radio)
    {
        _view = view;
        Widget = w;
        _radio = radio;
        Focusable = true;
        // The default focus rectangle is turned off because OnRender draws its own frame while
        // focused or hovered.
        FocusVisualStyle = null;
        Cursor = Cursors.Hand;
        // Focus and hover changes alter the hot state, so each handler forces a redraw.
        GotKeyboardFocus += (_, _) => { _view.EnsureVisible(this); InvalidateVisual(); };
        LostKeyboardFocus += (_, _) => InvalidateVisual();
        MouseEnter += (_, _) => InvalidateVisual();
        MouseLeave += (_, _) => InvalidateVisual();
    }

    public FormWidget Widget { get; }
    /// <summary>
    /// Asks the field whether this widget is on, so all widgets of one field read the same state.
    /// </summary>
    private bool IsOn => Widget.Field.IsWidgetOn(Widget);

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        // Focus comes first so keyboard input and the hot frame follow the click.
        Focus();
        Toggle();
        e.Handled = true;
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Space)
        {
            Toggle();
            e.Handled = true;
        }
        // The base handler still runs after Space has been handled.
        base.OnKeyDown(e);
    }

    private void Toggle()
    {
        if (_view.Session is null) return;
        FormField f = Widget.Field;
        string? newValue;
        // An on radio button clears the field to "" unless NoToggleToOff is set, in which case it
        // selects its export value again. An off one selects its export value.
        if (_radio)
        {
            // Optionsfeld wählt seinen Export-Wert; erneuter Klick ist beim gefesselten Set nicht zurücknehmbar.
            newValue = IsOn && !f.HasFlag(FormFlags.NoToggleToOff) ? "" : Widget.ExportValue;
        }
        else
        {
            // A checkbox toggles between "" and this widget's export value.
            newValue = IsOn ? "" : Widget.ExportValue;
        }
        // IsOn is read only while rendering, so the new state appears on the next render, for
        // example after SyncFromModel.
        _view.Session.SetFieldValue(f, newValue);
    }

    public void SyncFromModel() => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        FormField f = Widget.Field;
        Brush bg = FieldEditorFactory.Background(_view);
        // A set border colour is drawn opaque; without one a grey at alpha 150 is used. The width
        // is 6% of the smaller side with a minimum of 0.6, so a side of 12 gives 0.72.
        Pen border = new(Wpf.Brush(f.BorderColor ?? 0x6B7280, f.BorderColor.HasValue ? (byte)255 : (byte)150),
                         Math.Max(0.6, Math.Min(w, h) * 0.06));
        SolidColorBrush textBrush = Wpf.Brush(f.TextColor);
        bool hot = IsKeyboardFocused || IsMouseOver;
        // The mark is a centred square: for 20×12 the size is 12 and the box starts at x 4, y 0.
        double size = Math.Min(w, h);
        Rect box = new((w - size) / 2, (h - size) / 2, size, size);

        if (_radio)
        {
            // The radius is reduced by 0.5 to keep the stroke inside the element, and the dot
            // takes 24% of the size as its radius.
            dc.DrawEllipse(hot ? Brushes.White : bg, border, new Point(w / 2, h / 2), size / 2 - 0.5, size / 2 - 0.5);
            if (IsOn) dc.DrawEllipse(textBrush, null, new Point(w / 2, h / 2), size * 0.24, size * 0.24);
        }
        else
        {
            // The square is inset by 0.3 on each side, with its size kept at least 0.5.
            dc.DrawRectangle(hot ? Brushes.White : bg, border, new Rect(box.X + 0.3, box.Y + 0.3, Math.Max(0.5, size - 0.6), Math.Max(0.5, size - 0.6)));
            if (IsOn)
            {
                Pen check = new(textBrush, Math.Max(0.8, size * 0.13))
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                StreamGeometry g = new();
                using (StreamGeometryContext ctx = g.Open())
                {
                    // The tick runs through three points given as fractions of the box, from the
                    // left middle down to the bottom and up to the upper right.
                    ctx.BeginFigure(new Point(box.X + size * 0.22, box.Y + size * 0.52), false, false);
                    ctx.LineTo(new Point(box.X + size * 0.42, box.Y + size * 0.72), true, true);
                    ctx.LineTo(new Point(box.X + size * 0.8, box.Y + size * 0.28), true, true);
                }
                dc.DrawGeometry(null, check, g);
            }
        }

        if (hot) // dezenter aktiv-Rahmen am tatsächlichen Widget
        {
            Pen hotPen = new(new SolidColorBrush(Color.FromArgb(204, 0, 229, 255)), 0.8);
            if (_radio) dc.DrawEllipse(null, hotPen, new Point(w / 2, h / 2), size / 2 + 0.8, size / 2 + 0.8);
            else dc.DrawRectangle(null, hotPen, box.IsEmpty ? new Rect(0, 0, w, h) : new Rect(box.X - 0.8, box.Y - 0.8, size + 1.6, size + 1.6));
        }

        // The marker shows while no widget of the field is on, so every button of a required radio
        // group shows it until one is chosen. It is a 1.6-wide bar right of the box.
        if (f.IsRequired && !f.Widgets.Any(x => f.IsWidgetOn(x)))
            dc.DrawRectangle(
                (Brush)System.Windows.Application.Current.FindResource("RequiredMark"),
                null,
                new Rect(box.Right + 0.8, box.Y, 1.6, size));
    }
}

/// <summary>Auswahlfeld: Klapp-Liste bzw. editierbares Combo.</summary>
internal sealed class ComboFieldEditor : ComboBox, IFieldEditor
{
    private readonly DocumentView _view;
    /// <summary>
    /// Set during SyncFromModel so the selection it makes is not committed back.
    /// </summary>
    private bool _syncing;

    public ComboFieldEditor(DocumentView view, FormWidget w)
    {
        _view = view;
        Widget = w;
        FormField f = w.Field;

        SetResourceReference(StyleProperty, "PdfFieldCombo");
        FontFamily = Wpf.Font("Arial");
        FontSize = FieldEditorFactory.FontSizeFor(f, w.Bounds.Height);
        Foreground = Wpf.Brush(f.TextColor);
        // Editable combos commit their text when focus leaves them; non-editable ones commit on
        // each selection.
        IsEditable = f.IsEditableCombo;
        ItemsSource = f.Options;
        SyncFromModel();

        SelectionChanged += (_, _) =>
        {
            if (_syncing || IsEditable) return;
            // An empty selection commits "".
            Commit(SelectedItem as string ?? "");
        };
        LostKeyboardFocus += (_, _) =>
        {
            // Focus can move between the combo's own parts; the value is committed only once focus
            // has left the whole control.
            if (IsEditable && !IsKeyboardFocusWithin) Commit(Text);
        };
        GotKeyboardFocus += (_, _) => _view.EnsureVisible(this);
    }

    public FormWidget Widget { get; }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Die Klapp-Liste öffnet als eigenes Fenster außerhalb des Viewer-Zoom-Koordinatenraums. Sie
        // arbeitet deshalb stets mit denselben 100%-Pixeln wie Platzierung und Standardgröße des Felds.
        if (GetTemplateChild("PART_Popup") is Popup popup)
        {
            popup.Opened += (_, _) =>
            {
                if (popup.Child is FrameworkElement child)
                {
                    // Undoes the viewer zoom for the dropdown: a ScaleFactor of 2 gives a 0.5
                    // scale, and the Max keeps a zero factor from dividing by zero.
                    double scale = Math.Max(0.1, _view.ScaleFactor);
                    child.LayoutTransform = new ScaleTransform(1 / scale, 1 / scale);
                }
            };
        }
    }

    private void Commit(string value)
    {
        // The session is called only when one exists and the value changed.
        if (_view.Session is not null && value != Widget.Field.Value)
            _view.Session.SetFieldValue(Widget.Field, value);
    }

    public void SyncFromModel()
    {
        _syncing = true;
        string v = Widget.Field.Value;
        if (IsEditable)
        {
            // Typed text in a focused editable combo is left alone.
            if (!IsKeyboardFocusWithin) Text = v;
        }
        else
        {
            // Only an exact match among the options is selected. A value outside the options
            // leaves nothing selected.
            SelectedItem = Widget.Field.Options.FirstOrDefault(o => o == v);
        }
        Background = FieldEditorFactory.Background(_view);
        _syncing = false;
    }
}
