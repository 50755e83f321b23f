/*
 * Shows a status message beside a colored round icon with a mark, and hides itself when the
 * message is empty. Show picks the circle color, the mark, and the text color and weight from the
 * StatusKind in one switch. The icon sits in an auto-width column, and the wrapping text takes the
 * rest. The brushes and marks are static and frozen, so every instance shares them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MicPen.UI;

/// <summary>動作状態を色つきの丸と記号で知らせる表示。文字だけ、色だけにはしない。</summary>
public sealed class StatusText : Grid
{
    private readonly Grid icon;
    private readonly Ellipse circle;
    private readonly Path glyph;
    private readonly TextBlock text;

    private static readonly Brush Ink = Frozen(0x11, 0x11, 0x11);
    private static readonly Brush Orange = Frozen(0xF5, 0x9E, 0x0B);
    private static readonly Brush OrangeText = Frozen(0xB4, 0x53, 0x09);
    private static readonly Brush Red = Frozen(0xD3, 0x2F, 0x2F);
    private static readonly Brush RedText = Frozen(0xC6, 0x28, 0x28);
    private static readonly Brush Gray = Frozen(0x66, 0x66, 0x6B);

    /// <summary>
    /// The mark paths are stroked in white by glyph over the filled circle.
    /// </summary>
    private static readonly Geometry Check = Frozen(Geometry.Parse("M4.3,8.3 L6.9,10.8 L11.7,5.6"));
    private static readonly Geometry Exclamation = Frozen(Geometry.Parse("M8,4.3 L8,8.8 M8,11.4 L8,11.5"));
    private static readonly Geometry Cross = Frozen(Geometry.Parse("M5.6,5.6 L10.4,10.4 M10.4,5.6 L5.6,10.4"));

    public StatusText()
    {
        circle = new Ellipse();
        glyph = new Path
        {
            Stroke = Brushes.White,
            StrokeThickness = 1.9,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        icon = new Grid { Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Top };
        icon.Children.Add(circle);
        icon.Children.Add(glyph);
        SetColumn(text, 1);
        Children.Add(icon);
        Children.Add(text);

        // Starting with an empty message leaves the control collapsed until something calls Show.
        Show(StatusKind.None, "");
    }

    public string Text => text.Text;

    public void Clear() => Show(StatusKind.None, "");

    public void Show(StatusKind kind, string message)
    {
        text.Text = message;
        // An empty message collapses the whole control, so Clear hides it rather than leaving a
        // blank row.
        Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Any kind without its own arm, such as None or Busy, gets no circle, no mark and gray
        // text, so Show(Busy, "...") displays gray text alone.
        var (circleBrush, mark, textBrush) = kind switch
        {
            StatusKind.Success => (Ink, Check, Ink),
            StatusKind.Warning => (Orange, Exclamation, OrangeText),
            StatusKind.Error => (Red, Cross, RedText),
            _ => (null, null, Gray)
        };
        // With no circle brush the icon is collapsed, so the text moves flush left.
        icon.Visibility = circleBrush is null ? Visibility.Collapsed : Visibility.Visible;
        circle.Fill = circleBrush;
        glyph.Data = mark;
        text.Foreground = textBrush;
        // Success and Error are set semibold, while Warning and the rest stay normal.
        text.FontWeight = kind == StatusKind.Success || kind == StatusKind.Error ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Freezing makes the shared brush read-only, so one static instance can serve every
    /// StatusText.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static Geometry Frozen(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }
}
