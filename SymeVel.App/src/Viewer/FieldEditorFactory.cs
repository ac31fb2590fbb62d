/*
 * Builds the on-page editor for a form widget and keeps it in step with the field model. Create
 * chooses an editor type from the field's kind, sizes and rotates it with Place, and adds a
 * tooltip. Text and date editors send edits to the view's session on focus loss or Enter, while
 * SyncFromModel pulls the stored value back in. A per-editor _syncing flag makes Commit ignore
 * changes the editor makes itself. The check/radio editor draws itself from field state, so
 * syncing it only means redrawing.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SymeVel.Core.Model;

namespace SymeVel.App.Viewer;

internal static class TextBoxExtensions
{
    /// <summary>
    /// Sets the attached uppercase text-input option on the given text box.
    /// </summary>
    public static void TextInputOptionsUppercase(this TextBox tb)
    {
        Avalonia.Input.TextInput.TextInputOptions.SetUppercase(tb, true);
    }
}

public static class FieldEditorFactory
{
    /// <summary>
    /// Highlight is the field tint when the view highlights fields, Focus is the focused text-box
    /// background, and Required fills the marker beside empty required check and radio fields.
    /// </summary>
    public static readonly IBrush Highlight = new ImmutableSolidColorBrush(Color.Parse("#2A2F7BFF"));
    public static readonly IBrush Focus = Brushes.White;
    public static readonly IBrush Required = new ImmutableSolidColorBrush(Color.Parse("#FF2BD6"));

    /// <summary>
    /// Returns null, so no editor is shown, for hidden widgets, read-only fields and kinds that
    /// have no arm below.
    /// </summary>
    public static Control? Create(DocumentView view, FormWidget w)
    {
        var f = w.Field;
        if (w.IsHidden || f.IsReadOnly)
            return null;

        // The guarded Text arm must stay above the plain Text arm, because a switch takes the
        // first matching arm; text fields with a date format get the calendar editor.
        Control? c = f.Kind switch
        {
            FormFieldKind.Text when !string.IsNullOrEmpty(f.DateFormat) => new DateFieldEditor(view, w),
            FormFieldKind.Text => new TextFieldEditor(view, w),
            FormFieldKind.CheckBox => new CheckFieldEditor(view, w, radio: false),
            FormFieldKind.RadioButton => new CheckFieldEditor(view, w, radio: true),
            FormFieldKind.ComboBox => new ChoiceFieldEditor(view, w),
            FormFieldKind.ListBox => new ListFieldEditor(view, w),
            FormFieldKind.Signature => new SignatureFieldEditor(view, w),
            _ => null
        };
        if (c is null) return null;

        Place(c, w);
        // Tooltips are skipped in touch mode, and a blank field tooltip falls back to the field
        // name.
        if (!view.TouchMode)
            ToolTip.SetTip(c, string.IsNullOrWhiteSpace(f.Tooltip) ? f.Name : f.Tooltip);
        return c;
    }

    /// The editor is laid out unrotated and rotated visually about its own centre.
    public static void Place(Control el, FormWidget w)
    {
        var b = w.Bounds;
        // Normalises any angle, including negative ones, into 0..359; for example -90 gives (-90 +
        // 360) % 360 = 270.
        var rot = ((w.Rotation % 360) + 360) % 360;
        // Only exact quarter turns swap the sides; a 90° widget with 100×20 bounds gets a 20×100
        // editor, which reads as 100×20 once it is rotated.
        var swap = rot is 90 or 270;
        double lw = swap ? b.Height : b.Width;
        double lh = swap ? b.Width : b.Height;
        // The minimum of 1 keeps the size positive when bounds are degenerate.
        el.Width = Math.Max(1, lw);
        el.Height = Math.Max(1, lh);
        // The editor is centred on the bounds' centre, so rotating about its own centre lands it
        // back inside the bounds.
        Canvas.SetLeft(el, b.CenterX - lw / 2);
        Canvas.SetTop(el, b.CenterY - lh / 2);
        el.RenderTransformOrigin = RelativePoint.Center;
        // The rotation is negated before the transform is applied, and unrotated editors get no
        // transform.
        el.RenderTransform = rot == 0 ? null : new RotateTransform(-rot);
    }

    /// <summary>
    /// An explicit field font size wins, and multiline fields use 10. Otherwise the size is 68% of
    /// the height clamped to 5..12, so height 20 gives 12 and height 10 gives 6.8.
    /// </summary>
    public static double FontSizeFor(FormField f, double height)
    {
        if (f.FontSize > 0) return f.FontSize;
        if (f.IsMultiline) return 10;
        return Math.Clamp(height * 0.68, 5, 12);
    }

    public static IBrush Background(DocumentView view) =>
        view.HighlightFields ? FieldEditorFactory.Highlight : Brushes.Transparent;

    /// <summary>
    /// Sets the tint and ink both as properties and as the named text-control resources. This lets
    /// the hover and focused states of the text box use the same colours, with a white background
    /// while focused.
    /// </summary>
    public static void StyleTextBox(TextBox tb, DocumentView view, FormField f)
    {
        tb.Classes.Add("pdffield");
        var tintBrush = Background(view);
        tb.Background = tintBrush;
        tb.Resources["TextControlBackground"] = tintBrush;
        tb.Resources["TextControlBackgroundPointerOver"] = tintBrush;
        tb.Resources["TextControlBackgroundFocused"] = FieldEditorFactory.Focus;
        var ink = Av.Brush(f.TextColor, 255);
        tb.Foreground = ink;
        tb.Resources["TextControlForeground"] = ink;
        tb.Resources["TextControlForegroundFocused"] = ink;
        tb.Resources["TextControlForegroundPointerOver"] = ink;
    }
}

internal sealed class TextFieldEditor : TextBox, IFieldEditor
{
    /// <summary>
    /// Keeps the stock TextBox template and styles for this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);
    private readonly DocumentView _view;
    /// <summary>
    /// Set while SyncFromModel writes into the box; Commit returns early while it is set.
    /// </summary>
    private bool _syncing;

    public TextFieldEditor(DocumentView view, FormWidget w)
    {
        _view = view;
        Widget = w;
        var f = w.Field;
        FieldEditorFactory.StyleTextBox(this, view, f);
        FontFamily = Av.Font("Arial");
        FontSize = FieldEditorFactory.FontSizeFor(f, w.Bounds.Height);
        TextAlignment = f.Align switch
        {
            TextAlign.Center => Avalonia.Media.TextAlignment.Center,
            TextAlign.Right => Avalonia.Media.TextAlignment.Right,
            _ => Avalonia.Media.TextAlignment.Left
        };
        // A length limit is applied only when the field declares a positive one.
        if (f.MaxLength > 0) MaxLength = f.MaxLength;
        if (f.IsComb && f.MaxLength > 0)
            FontFamily = Av.Font("Courier New"); // combs need a fixed advance
        if (f.IsMultiline)
        {
            AcceptsReturn = true;
            TextWrapping = TextWrapping.Wrap;
            VerticalContentAlignment = VerticalAlignment.Top;
        }
        else
        {
            VerticalContentAlignment = VerticalAlignment.Center;
        }
        if (f.IsPassword) PasswordChar = '•';

        // Fills in the stored value before the handlers are attached.
        SyncFromModel();
        LostFocus += (_, _) => Commit();
        GotFocus += (_, _) => _view.EnsureVisible(this);
        // Tunnel routing lets Escape and Enter be seen before the text box handles the keys
        // itself. In multiline fields Enter is left to the box because AcceptsReturn is true.
        AddHandler(KeyDownEvent, OnKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    public FormWidget Widget { get; }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape discards the edits by forcing a sync while focused; focus stays in the box.
            SyncFromModel(force: true); // restore the stored value
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Return && !AcceptsReturn)
        {
            Commit();
            // Enter in a single-line field commits and then moves to the next field.
            _view.FocusNextField(Widget);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Does nothing while syncing or without a session. A comb field's text is cut to its length
    /// limit, so with limit 5 "ABCDEFG" is stored as "ABCDE". The session is called only when the
    /// text differs from the stored value.
    /// </summary>
    private void Commit()
    {
        if (_syncing || _view.Session is null) return;
        var v = Text ?? "";
        if (Widget.Field.IsComb && Widget.Field.MaxLength > 0 && v.Length > Widget.Field.MaxLength)
            v = v.Substring(0, Widget.Field.MaxLength);
        if (v != Widget.Field.Value)
            _view.Session.SetFieldValue(Widget.Field, v, null);
    }

    public void SyncFromModel() => SyncFromModel(force: false);

    /// <param name="force">Re-render the text even while the editor has
    /// keyboard focus (used on Escape, to revert to the stored value).</param>
    private void SyncFromModel(bool force)
    {
        // Model updates do not overwrite text the user is typing unless forced.
        if (IsKeyboardFocusWithin && !force) return;
        _syncing = true;
        if (Text != Widget.Field.Value) Text = Widget.Field.Value;
        // The tint is re-read on each sync, so a change to field highlighting shows after the next
        // sync.
        var tintBrush = FieldEditorFactory.Background(_view);
        Background = tintBrush;
        Resources["TextControlBackground"] = tintBrush;
        Resources["TextControlBackgroundPointerOver"] = tintBrush;
        _syncing = false;
    }
}

/// <summary>A date field: a text box with a calendar flyout. Values keep the
/// field's declared format.</summary>
internal sealed class DateFieldEditor : Panel, IFieldEditor
{
    private readonly DocumentView _view;
    private readonly TextBox _box;
    private bool _syncing;

    public DateFieldEditor(DocumentView view, FormWidget w)
    {
        _view = view;
        Widget = w;
        var f = w.Field;
        // The inner text box is styled like a text field but is always single-line and vertically
        // centred.
        _box = new TextBox
        {
            FontFamily = Av.Font("Arial"),
            FontSize = FieldEditorFactory.FontSizeFor(f, w.Bounds.Height),
            VerticalContentAlignment = VerticalAlignment.Center,
            TextAlignment = f.Align switch
            {
                TextAlign.Center => Avalonia.Media.TextAlignment.Center,
                TextAlign.Right => Avalonia.Media.TextAlignment.Right,
                _ => Avalonia.Media.TextAlignment.Left
            }
        };
        FieldEditorFactory.StyleTextBox(_box, view, f);
        Children.Add(_box);

        // The calendar button is at most 14 units and never taller than the field, and it sits
        // over the right end of the box.
        var btnSize = Math.Min(14, w.Bounds.Height);
        var calBtn = new Border
        {
            Width = btnSize,
            Height = btnSize,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Material.Icons.Avalonia.MaterialIcon
            {
                Kind = Material.Icons.MaterialIconKind.CalendarMonth,
                Width = btnSize * 0.8,
                Height = btnSize * 0.8,
                Foreground = Av.Brush(0x0B3D91, 255),
                Opacity = 0.8
            }
        };
        Children.Add(calBtn);
        // Marking the press handled keeps it from reaching the box or the page beneath.
        calBtn.PointerPressed += (_, e) => { ShowCalendar(); e.Handled = true; };

        _box.LostFocus += (_, _) => Commit();
        _box.GotFocus += (_, _) => _view.EnsureVisible(this);
        // Enter always commits and moves on, since date boxes are never multiline; F4 or Alt+Down
        // opens the calendar.
        _box.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                Commit();
                _view.FocusNextField(Widget);
                e.Handled = true;
            }
            else if (e.Key == Key.F4 || (e.Key == Key.Down && e.KeyModifiers == KeyModifiers.Alt))
            {
                ShowCalendar();
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        SyncFromModel();
    }

    private void ShowCalendar()
    {
        // A new calendar is built on each opening, starting at 1900, and it shows and preselects
        // the box's date when that date parses.
        var cal = new Calendar
        {
            DisplayDateStart = new DateTime(1900, 1, 1),
            SelectionMode = CalendarSelectionMode.SingleDate
        };
        if (TryParse(_box.Text ?? "", out var d))
        {
            cal.SelectedDate = d;
            cal.DisplayDate = d;
        }
        var flyout = new Flyout { Content = cal, Placement = PlacementMode.Bottom };
        // Picking a date writes it in the field's format, closes the flyout and commits at once,
        // without waiting for focus loss.
        cal.SelectedDatesChanged += (_, _) =>
        {
            if (cal.SelectedDate is { } sel)
            {
                _box.Text = sel.ToString(Format, System.Globalization.CultureInfo.CurrentCulture);
                flyout.Hide();
                Commit();
            }
        };
        flyout.ShowAt(this);
    }

    public FormWidget Widget { get; }

    /// <summary>
    /// Falls back to a dotted day-month-year pattern when the field has no date format.
    /// </summary>
    private string Format => string.IsNullOrEmpty(Widget.Field.DateFormat)
        ? "dd.MM.yyyy"
        : Widget.Field.DateFormat;

    /// <summary>
    /// Tries a culture-aware parse first, then exact patterns: digits with no separators (eight or
    /// six, day first), dotted forms with one- or two-digit parts, and ISO year-month-day.
    /// </summary>
    private static bool TryParse(string s, out DateTime d) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.CurrentCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces, out d) ||
        DateTime.TryParseExact(s.Trim(), new[] { "ddMMyyyy", "ddMMyy", "d.M.yy", "d.M.yyyy", "yyyy-MM-dd" },
            System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out d);

    /// <summary>
    /// Trimmed text that parses is rewritten in the field's format, while unparseable text is
    /// stored trimmed but otherwise as typed, and empty text stays empty. The box is updated under
    /// _syncing, and the session is called only on a change.
    /// </summary>
    private void Commit()
    {
        if (_syncing || _view.Session is null) return;
        var raw = (_box.Text ?? "").Trim();
        if (raw.Length > 0 && TryParse(raw, out var d))
            raw = d.ToString(Format, System.Globalization.CultureInfo.CurrentCulture);
        if (raw != _box.Text)
        {
            _syncing = true;
            _box.Text = raw;
            _syncing = false;
        }
        if (raw != Widget.Field.Value)
            _view.Session.SetFieldValue(Widget.Field, raw, null);
    }

    public void SyncFromModel()
    {
        // Unlike the text editor, there is no forced variant; a focused box is never overwritten.
        if (_box.IsKeyboardFocusWithin) return;
        _syncing = true;
        _box.Text = Widget.Field.Value;
        var tintBrush = FieldEditorFactory.Background(_view);
        _box.Background = tintBrush;
        _box.Resources["TextControlBackground"] = tintBrush;
        _box.Resources["TextControlBackgroundPointerOver"] = tintBrush;
        _syncing = false;
    }

    /// <summary>
    /// Focuses the inner text box, because keyboard input goes to it rather than to the panel.
    /// </summary>
    public void FocusBox() => _box.Focus();
}

/// <summary>Checkbox / radio button widget: click or Space to toggle / set.</summary>
internal sealed class CheckFieldEditor : Control, IFieldEditor
{
    private readonly DocumentView _view;
    private readonly bool _radio;

    public CheckFieldEditor(DocumentView view, FormWidget w, bool radio)
    {
        _view = view;
        Widget = w;
        _radio = radio;
        // Being focusable lets Space toggle the editor and lets a focus outline be drawn.
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        GotFocus += (_, _) =>
        {
            _view.EnsureVisible(this);
            InvalidateVisual();
        };
        LostFocus += (_, _) => InvalidateVisual();
        PointerEntered += (_, _) => InvalidateVisual(); // hover highlight
        PointerExited += (_, _) => InvalidateVisual();
    }

    public FormWidget Widget { get; }

    /// <summary>
    /// The on state is worked out per widget by the field, so each radio widget is checked against
    /// its own export value.
    /// </summary>
    private bool IsOn => Widget.Field.IsWidgetOn(Widget);

    /// <summary>
    /// A left press is only marked handled here so it goes no further; the toggle happens on
    /// release.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        // Treat near-misses as hits so thin checkboxes are easy to tap.
        var tolerant = new Rect(Bounds.Size).Inflate(4);
        if (!tolerant.Contains(e.GetPosition(this))) return;
        // In touch mode a tap toggles without taking focus.
        if (!_view.TouchMode)
            Focus();
        Toggle();
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            Toggle();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// An empty value clears the field and the widget's export value sets it. A checkbox flips
    /// between the two. A selected radio is cleared unless the field has NoToggleToOff; with that
    /// flag its export value is written again.
    /// </summary>
    private void Toggle()
    {
        if (_view.Session is null) return;
        var f = Widget.Field;
        string value;
        if (_radio)
        {
            // Without the NoToggleToOff flag, clicking the selected radio clears it.
            value = IsOn && !f.HasFlag(FormFlags.NoToggleToOff) ? "" : Widget.ExportValue;
        }
        else
        {
            value = IsOn ? "" : Widget.ExportValue;
        }
        _view.Session.SetFieldValue(f, value, null);
    }

    /// <summary>
    /// Redrawing is enough, because Render reads the field state directly.
    /// </summary>
    public void SyncFromModel() => InvalidateVisual();

    public override void Render(DrawingContext dc)
    {
        double w = Bounds.Width, h = Bounds.Height;
        var f = Widget.Field;
        var tint = FieldEditorFactory.Background(_view);
        // The square is inset by half this pad on each side.
        double sidePad = 0.6;
        // Border in the field's own border colour, a faint grey when it has none.
        var pen = new ImmutablePen(Av.Brush(f.BorderColor ?? 0x6B7280, (byte)(f.BorderColor != null ? 255 : 150)),
            Math.Max(0.6, Math.Min(w, h) * 0.06));
        var ink = Av.Brush(f.TextColor, 255);
        // Focus or hover switches the fill to white and adds the outline ring below.
        bool show = IsFocused || IsPointerOver;

        // Square / circle centred in the widget.
        var s = Math.Min(w, h);
        var cx = (w - s) / 2;
        var cy = (h - s) / 2;
        // The transparent fill makes the whole bounds hit-testable, not just the drawn shape.
        dc.FillRectangle(Brushes.Transparent, new Rect(0, 0, w, h)); // full-area hit target
        if (_radio)
        {
            dc.DrawEllipse(show ? Brushes.White : tint, pen, new Point(w / 2, h / 2),
                s / 2 - 0.5, s / 2 - 0.5);
            if (IsOn)
                dc.DrawEllipse(ink, null, new Point(w / 2, h / 2), s * 0.24, s * 0.24);
        }
        else
        {
            dc.DrawRectangle(show ? Brushes.White : tint, pen,
                new Rect(cx + sidePad / 2, cy + sidePad / 2, Math.Max(0.5, s - sidePad), Math.Max(0.5, s - sidePad)));
            if (IsOn)
            {
                // The tick's points are fractions of s, and its stroke is 13% of s with a minimum
                // of 0.8.
                var mark = new ImmutablePen(ink, Math.Max(0.8, s * 0.13), null,
                    PenLineCap.Round, PenLineJoin.Round, 10);
                dc.DrawGeometry(null, mark, ObjectDrawing.Polyline(
                    new Point(cx + s * 0.22, cy + s * 0.52),
                    new Point(cx + s * 0.42, cy + s * 0.72),
                    new Point(cx + s * 0.8, cy + s * 0.28)));
            }
        }

        if (show)
        {
            // The cyan ring is drawn 0.8 units outside the circle or square.
            var hi = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromArgb(204, 0, 229, 255)), 0.8);
            if (_radio)
                dc.DrawEllipse(null, hi, new Point(w / 2, h / 2), s / 2 + 0.8, s / 2 + 0.8);
            else
                dc.DrawRectangle(null, hi, new Rect(cx - 0.8, cy - 0.8, s + 1.6, s + 1.6));
        }

        // Every widget of the field is checked, so one selected radio in the group clears the
        // marker on all of them; the marker is a 1.6-wide bar just right of the square.
        if (f.IsRequired && !f.Widgets.Any(x => f.IsWidgetOn(x)))
        {
            // Required-but-empty marker; it vanishes once the field holds a value.
            dc.FillRectangle(FieldEditorFactory.Required, new Rect(cx + s + 0.8, cy, 1.6, s));
        }
    }
}
