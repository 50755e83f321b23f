/*
 * Helpers that build and show the app's context menus. Create returns a ContextMenu styled by the
 * "MicPenMenu" resource, with the MenuHeader stored in its Tag. Item and Toggle build entries
 * whose Click calls the given action. ShowAtCursor opens a menu at the current cursor position,
 * corrected for DPI and the shadow margin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using MicPen.Interop;

namespace MicPen.UI;

/// <summary>
/// Stored as the menu's Tag by Create.
/// </summary>
public sealed record MenuHeader(string Label, Brush Dot, string Product);

internal static class PopupMenu
{
    /// <summary>
    /// Glyph strings passed as Item's glyph argument, which puts them in the MenuItem's Icon.
    /// </summary>
    public const string MicGlyph = "\uE720",
                        StopGlyph = "\uEC54",
                        SettingsGlyph = "\uE713",
                        PowerGlyph = "\uE7E8",
                        UpdateGlyph = "\uE777",
                        HelpGlyph = "\uE897";

    public static ContextMenu Create(MenuHeader header) =>
        new()
        {
            Style = (Style)Application.Current.FindResource("MicPenMenu"),
            Tag = header,
        };

    // Offset by the menu's shadow margin so the visible corner, not the shadow's,
    // sits at the cursor.
    public static void ShowAtCursor(ContextMenu menu, Visual dpiReference)
    {
        // The menu is not opened if the cursor position can't be read.
        if (!NativeMethods.GetCursorPos(out var cursor)) return;

        DpiScale dpi = VisualTreeHelper.GetDpi(dpiReference);
        menu.Placement = PlacementMode.AbsolutePoint;
        // The cursor's pixel position is scaled by dpiReference's DPI and shifted up-left by the
        // shadow margin: x = 300 at a scale of 1.5 gives 200 − 14 = 186.
        menu.HorizontalOffset = cursor.X / dpi.DpiScaleX - ShadowLeft;
        menu.VerticalOffset = cursor.Y / dpi.DpiScaleY - ShadowTop;
        menu.StaysOpen = false;
        menu.IsOpen = true;

        if (PresentationSource.FromVisual(menu) is HwndSource source)
            NativeMethods.SetForegroundWindow(source.Handle);  // closes on deactivate
    }

    public static MenuItem Item(string header, string glyph, Action onClick,
                                bool enabled = true, string? shortcut = null)
    {
        // A null shortcut becomes an empty string, so no gesture text is shown.
        var item = new MenuItem { Header = header, Icon = glyph, IsEnabled = enabled, InputGestureText = shortcut ?? "" };
        item.Click += (_, _) => onClick();
        return item;
    }

    public static MenuItem Toggle(string header, bool isOn, Action onClick)
    {
        // IsCheckable is left false, so a click does not flip IsChecked; the check shows isOn as
        // it was at creation, and onClick must change the real setting.
        var item = new MenuItem { Header = header, IsChecked = isOn, Tag = "Toggle" };
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>
    /// Both margins are in DIPs and are subtracted from the cursor position in ShowAtCursor.
    /// </summary>
    private const double ShadowLeft = 14;  // the menu's shadow margin
    private const double ShadowTop = 10;
}
