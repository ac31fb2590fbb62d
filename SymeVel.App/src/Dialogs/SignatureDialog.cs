/*
 * Provides a drawing pad for a hand-drawn signature and the result type that carries its PNG
 * export. SignaturePad records each press, drag and release as a list of points in its own
 * coordinates. It draws them over a pad background with a dashed baseline and raises Changed when
 * a stroke ends or the pad is cleared. Export redraws the same strokes cropped to their bounds at
 * three times the size into a PNG, and SignatureResult carries those bytes with their pixel size,
 * a name and two flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using SymeVel.App.Viewer;

namespace SymeVel.App.Dialogs;

/// <summary>A drawn signature (or initials) as PNG, with its pixel size.</summary>
public sealed class SignatureResult {
    /// <summary>
    /// PNG bytes whose dimensions are given by PixelWidth and PixelHeight, as produced by
    /// SignaturePad.Export.
    /// </summary>
    public required byte[] Png { get; init; }
    public required int PixelWidth { get; init; }
    public required int PixelHeight { get; init; }
    public string Name { get; init; } = "Unterschrift";
    public bool Save { get; init; }
    public bool IsInitials { get; init; }
}

/// <summary>The drawing surface: strokes stored in logical units, rendered in any size.</summary>
public sealed class SignaturePad : Control {
    /// <summary>
    /// Each inner list is one stroke; _current is the last of them while the pointer is held down
    /// and null otherwise.
    /// </summary>
    readonly List<List<Point>> _strokes = new();
    List<Point>? _current;

    public Color InkColor { get; set; } = Color.FromRgb(0x16, 0x34, 0x8C);
    public double Thickness { get; set; } = 2.6;

    public SignaturePad() {
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    /// <summary>
    /// A stroke counts as soon as the pointer is pressed, even if it never moves.
    /// </summary>
    public bool IsEmpty => _strokes.Count == 0;
    public event EventHandler? Changed;

    public void Clear() {
        _strokes.Clear();
        _current = null;
        InvalidateVisual();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Capturing the pointer keeps move and release events coming even when the pointer leaves the
    /// pad mid-stroke.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        base.OnPointerPressed(e);
        _current = new List<Point> { e.GetPosition(this) };
        _strokes.Add(_current);
        e.Pointer.Capture(this);
        // Claim the gesture: inside a scroll viewer an unclaimed stroke
        // would otherwise scroll the page instead of drawing.
        e.PreventGestureRecognition();
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e) {
        base.OnPointerMoved(e);
        if (_current is null) return;
        // Intermediate points include positions reported between move events, which keeps fast
        // strokes from turning into long straight segments.
        foreach (var point in e.GetIntermediatePoints(this)) _current.Add(point.Position);
        e.PreventGestureRecognition();
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) {
        base.OnPointerReleased(e);
        // A release with no stroke in progress is ignored.
        if (_current is null) return;
        _current = null;
        e.Pointer.Capture(null);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Losing capture ends the stroke just like a release does, so a later move cannot extend it.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) {
        base.OnPointerCaptureLost(e);
        if (_current is null) return;
        _current = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public override void Render(DrawingContext dc) {
        var rect = new Rect(Bounds.Size);
        // The pad background is a light rounded rectangle with a corner radius of 10.
        dc.DrawRectangle(new ImmutableSolidColorBrush(Color.FromRgb(0xF7, 0xF9, 0xFC)), null, rect, 10, 10);

        var guide = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromArgb(80, 0, 0, 0)), 1,
            new ImmutableDashStyle(new[] { 4d, 4d }, 0));
        // A dashed baseline at 72% of the height, inset 24 on each side; the empty-pad hint sits
        // just above it.
        dc.DrawLine(guide, new Point(24, rect.Height * 0.72), new Point(rect.Width - 24, rect.Height * 0.72));
        if (_strokes.Count == 0) {
            var hint = new FormattedText("✕  Hier unterschreiben – mit Maus, Stift oder Finger",
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 13,
                new ImmutableSolidColorBrush(Color.FromArgb(128, 0x33, 0x3D, 0x4F)));
            dc.DrawText(hint, new Point(26, rect.Height * 0.72 - hint.Height - 6));
        }

        DrawStrokes(dc, 1);
    }

    /// <summary>
    /// Shared by Render at scale 1 and Export at scale 3, where each point has offset subtracted
    /// before scaling so the crop starts at the origin.
    /// </summary>
    void DrawStrokes(DrawingContext dc, double scale, Vector offset = default) {
        var brush = new ImmutableSolidColorBrush(InkColor);
        var pen = new ImmutablePen(brush, Thickness * scale, null, PenLineCap.Round, PenLineJoin.Round);
        foreach (var stroke in _strokes) {
            // A single-point stroke, such as a tap, is drawn as a dot of diameter Thickness ×
            // scale, because a polyline through one point would show nothing.
            if (stroke.Count == 1) {
                dc.DrawEllipse(brush, null, (stroke[0] - offset) * scale, Thickness * scale / 2, Thickness * scale / 2);
                continue;
            }
            if (stroke.Count > 1)
                dc.DrawGeometry(null, pen, ObjectDrawing.Polyline(stroke.Select(p => (p - offset) * scale)));
        }
    }

    /// <summary>Render the strokes (cropped, with margin) at 3× into a PNG.</summary>
    public (byte[] Png, int Width, int Height)? Export() {
        // Null when nothing has been drawn.
        if (_strokes.Count == 0) return null;
        var all = _strokes.SelectMany(s => s).ToList();
        // The margin is twice the pen width; for example, with a width of 2.6 and X values from 10
        // to 110, the range 4.8 to 115.2 becomes ceil(110.4 × 3) = 332 pixels wide.
        double margin = Thickness * 2;
        double minX = all.Min(p => p.X) - margin, minY = all.Min(p => p.Y) - margin;
        double maxX = all.Max(p => p.X) + margin, maxY = all.Max(p => p.Y) + margin;
        int w = Math.Max(1, (int)Math.Ceiling((maxX - minX) * 3));
        int h = Math.Max(1, (int)Math.Ceiling((maxY - minY) * 3));
        // Only the strokes are drawn into this bitmap; the pad background, baseline and hint are
        // left out.
        using var bmp = new RenderTargetBitmap(new PixelSize(w, h));
        using (var dc = bmp.CreateDrawingContext())
            DrawStrokes(dc, 3, new Vector(minX, minY));
        using var ms = new MemoryStream();
        bmp.Save(ms);
        return (ms.ToArray(), w, h);
    }
}
