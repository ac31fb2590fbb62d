/*
 * Static factory methods that build small Avalonia controls in code: icons, icon-and-label
 * content, toolbar buttons, separators, text blocks and clickable rows. Each button factory wraps
 * the caller's parameterless Action in a Click handler that ignores sender and event arguments. It
 * also tags the control with a style class, so its look comes from styles rather than from
 * properties set here. IconLabel builds the content for Tool and Toggle, and Icon is reused by
 * IconLabel and Row. Nothing is cached, and every call returns a new control.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Peldevio.Ui;

/// <summary>UI building blocks shared by Peldevio's own chrome (accent-aware, theme-token based).</summary>
public static class UiKit
{
    /// <summary>
    /// Width and height both take size, so the icon is always square.
    /// </summary>
    public static MaterialIcon Icon(MaterialIconKind kind, double size = 18)
        => new() { Kind = kind, Width = size, Height = size };

    /// <summary>Horizontal Icon | label row (vertical for narrow tool buttons).</summary>
    public static Control IconLabel(MaterialIconKind kind, string? label, double size = 18, bool vertical = false)
    {
        // A null or empty label yields the bare icon instead of a one-child panel, so no spacing
        // is added around it.
        if (string.IsNullOrEmpty(label)) return Icon(kind, size);
        // The vertical layout uses spacing 2 and font size 11. The horizontal layout uses spacing
        // 7 and font size 13.
        var panel = new StackPanel
        {
            Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = vertical ? 2 : 7,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        panel.Children.Add(Icon(kind, size));
        var text = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = vertical ? 11 : 13
        };
        // Only the vertical stack centres the text horizontally. In a horizontal row, vertical
        // centring is enough to line the text up with the icon.
        if (vertical) text.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(text);
        return panel;
    }

    /// <summary>Subtle icon(-and-label) button used in toolbars and status bars.</summary>
    public static Button Tool(MaterialIconKind kind, string tip, System.Action onClick, string? label = null, bool vertical = false)
    {
        // Vertical tool buttons use icon size 20, and horizontal ones use 18.
        var btn = new Button { Content = IconLabel(kind, label, vertical ? 20 : 18, vertical) };
        btn.Classes.Add("tool");
        ToolTip.SetTip(btn, tip);
        // The tip doubles as the accessible name, so icon-only buttons still expose readable text
        // to assistive technology.
        AutomationProperties.SetName(btn, tip);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>Toggle (pressed state) tool button.</summary>
    public static ToggleButton Toggle(MaterialIconKind kind, string tip, System.Action onClick, string? label = null)
    {
        // The content uses IconLabel's default size 18, and there is no vertical variant.
        // ToggleButton flips IsChecked before raising Click, so onClick can read the new pressed
        // state.
        var btn = new ToggleButton { Content = IconLabel(kind, label) };
        btn.Classes.Add("tool");
        ToolTip.SetTip(btn, tip);
        AutomationProperties.SetName(btn, tip);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>Text-only button (e.g. "100 %", a language code, or a keycap like ⏎/⌘).</summary>
    public static Button TextTool(string text, string tip, System.Action onClick, double fontSize = 13, FontWeight? weight = null)
    {
        // A null weight falls back to FontWeight.Normal.
        var btn = new Button { Content = new TextBlock { Text = text, FontSize = fontSize, FontWeight = weight ?? FontWeight.Normal } };
        btn.Classes.Add("tool");
        ToolTip.SetTip(btn, tip);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    public static Control VSep()
    {
        var sep = new Border
        {
            Width = 1, Height = 24, Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        // The background comes from the "Line" resource through an observable binding, so the
        // separator follows later resource changes instead of keeping the colour found at
        // creation.
        sep.Bind(Border.BackgroundProperty, sep.GetResourceObservable("Line"));
        return sep;
    }

    public static TextBlock Text(string text, string? cls = null, double? size = null, TextWrapping wrap = TextWrapping.NoWrap)
    {
        var tb = new TextBlock { Text = text, TextWrapping = wrap, VerticalAlignment = VerticalAlignment.Center };
        // cls may hold several space-separated classes. Empty entries are dropped, so "mute
        // small" adds exactly mute and small.
        if (cls != null)
            foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries)) tb.Classes.Add(c);
        // The font size is set only when one is given, so a null size leaves it to styles or
        // inheritance.
        if (size is double s) tb.FontSize = s;
        return tb;
    }

    public static Button Primary(string text, System.Action onClick)
    {
        var b = new Button { Content = text };
        b.Classes.Add("primary");
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Button Ghost(string text, System.Action onClick)
    {
        var b = new Button { Content = text };
        b.Classes.Add("ghost");
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Navigation row: icon left, title + subtitle on the right.</summary>
    public static Button Row(MaterialIconKind kind, string title, string subtitle, System.Action onClick)
    {
        // Column 0 sizes to the icon and column 1 takes the remaining width, so long titles are
        // trimmed rather than widening the row.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var icon = Icon(kind, 20);
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        root.Children.Add(icon);
        var txt = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock { Text = title, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis });
        // An empty subtitle adds no second line, and the title is then centred alone.
        if (!string.IsNullOrEmpty(subtitle))
        {
            // The subtitle is trimmed at path segments rather than character by character.
            var sub = new TextBlock
            {
                Text = subtitle,
                FontSize = 11.5,
                TextTrimming = TextTrimming.PathSegmentEllipsis
            };
            sub.Classes.Add("mute");
            txt.Children.Add(sub);
        }
        Grid.SetColumn(txt, 1);
        root.Children.Add(txt);

        var btn = new Button { Content = root };
        btn.Classes.Add("row");
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>Horizontal scroller that turns a plain mouse wheel into sideways scrolling.</summary>
    public static ScrollViewer HScroll(Control content)
    {
        var sv = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        sv.PointerWheelChanged += (_, e) =>
        {
            // Wheel or touchpad input that already carries a horizontal component is left to the
            // ScrollViewer's default handling.
            if (e.Delta.X != 0) return;
            // Each vertical wheel unit moves 60 sideways. At offset 200, Delta.Y = 1 gives 140 and
            // Delta.Y = -1 gives 260. The result never drops below 0, and the vertical offset
            // stays 0.
            sv.Offset = new Vector(Math.Max(0, sv.Offset.X - e.Delta.Y * 60), 0);
            // Marking the event handled keeps the wheel from also reaching outer scrollers.
            e.Handled = true;
        };
        return sv;
    }
}
