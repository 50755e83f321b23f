using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MicPen.UI;

/// <summary>
/// How the button looks in each state: the same circle and the same microphone keep their
/// place, and only the color — plus, off, a red slash across the mic, and, while someone else
/// is being listened to, a soft ring around this one — tells them apart.
/// </summary>
internal static class IconFactory
{
    // The microphone glyph, drawn in a 24-unit box.
    public const string MicPathData =
        "M12 14c1.66 0 2.99-1.34 2.99-3L15 5c0-1.66-1.34-3-3-3S9 3.34 9 5v6c0 1.66 1.34 3 3 3zm5.3-3c0 3-2.54 5.1-5.3 5.1S6.7 14 6.7 11H5c0 3.41 2.72 6.23 6 6.72V21h2v-3.28c3.28-.48 6-3.3 6-6.72h-1.7z";

    public static readonly Color IdleColor = Color.FromRgb(0x3A, 0x3A, 0x3C);
    public static readonly Color IdleHoverColor = Color.FromRgb(0x52, 0x52, 0x56);
    public static readonly Color RecordingColor = Color.FromRgb(0xE5, 0x48, 0x4D);
    public static readonly Color TranscribingColor = Color.FromRgb(0xF5, 0x9E, 0x0B);
    public static readonly Color ListeningColor = Color.FromRgb(0x16, 0x8A, 0x5B);

    /// <summary>The ring drawn while standby is ignoring other voices.</summary>
    public static readonly Color RingColor = Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF);

    /// <summary>How far in from the corners the slash starts and ends, as a fraction of the size.</summary>
    const double SlashInset = 0.185;

    public static Color ColorFor(AppState state) => state switch
    {
        AppState.Listening => ListeningColor,
        AppState.Recording => RecordingColor,
        AppState.Transcribing => TranscribingColor,
        _ => IdleColor
    };

    /// <summary>
    /// The look for a state: a slashed idle circle where typing cannot go, otherwise the state's
    /// color, with a ring while standby is ignoring other voices. Used by the tray as well.
    /// </summary>
    public static MicLook LookFor(AppState state, bool canType, bool hearingOthers = false)
    {
        // While recording or transcribing, the state's own color wins over the blocked look.
        if (!canType && state is not (AppState.Recording or AppState.Transcribing))
            return new MicLook(IdleColor, Blocked: true);

        // Listening is green, recording red, transcribing amber, and any other state gets the idle
        // gray.
        Color color = ColorFor(state);

        // The ring shows only in Listening; the early return means a blocked look never has one.
        bool marked = hearingOthers && canType && state == AppState.Listening;

        return new MicLook(color, Blocked: false, marked);
    }

    /// <summary>
    /// Widths and radii scale with size but have floors; at 32 px the ring is 1.12 wide, at 16 px
    /// the floor of 1.0 applies.
    /// </summary>
    public static double RingWidth(double size) => Math.Max(1.0, size * 0.035);

    /// <summary>Just inside the circle's edge.</summary>
    public static double RingRadius(double size) => size / 2 - Math.Max(1.2, size * 0.07);

    /// <summary>The line from corner to corner across the button, as the slash marks it.</summary>
    public static (System.Windows.Point From, System.Windows.Point To) SlashLine(double size) =>
        (new System.Windows.Point(size * SlashInset, size * SlashInset),
         new System.Windows.Point(size * (1 - SlashInset), size * (1 - SlashInset)));

    public static double SlashWidth(double size) => Math.Max(1.6, size * 0.085);

    /// <summary>The background-colored line under the slash, a little wider so it leaves a gap around it.</summary>
    public static double SlashGapWidth(double size) => SlashWidth(size) + Math.Max(1.0, size * 0.055);

    public static BitmapSource Render(int size, Color background) =>
        Render(size, new MicLook(background, Blocked: false));

    public static BitmapSource Render(int size, MicLook look)
    {
        var dv = new DrawingVisual();

        using (DrawingContext dc = dv.RenderOpen())
        {
            double half = size / 2.0;

            dc.DrawEllipse(new SolidColorBrush(look.Color), null, new System.Windows.Point(half, half), half, half);

            // The copy gets the Transform, leaving the parsed geometry untouched.
            Geometry mic = Geometry.Parse(MicPathData).Clone();
            // Fits the 24-unit glyph into 66% of the button; at 32 px the scale is 0.88.
            double scale = size * 0.66 / 24.0;
            Rect bounds = mic.Bounds;
            // Centers the glyph's actual bounds rather than its 24-unit box. The bounds are
            // multiplied by the scale because the translate is applied after the scale.
            double tx = half - (bounds.Left + bounds.Width / 2) * scale;
            double ty = half - (bounds.Top + bounds.Height / 2) * scale;

            mic.Transform = new TransformGroup
            {
                Children = { new ScaleTransform(scale, scale), new TranslateTransform(tx, ty) }
            };
            dc.DrawGeometry(Brushes.White, null, mic);

            // Drawn after the mic so the ring lies over the circle's edge, and before the slash so
            // the slash crosses it.
            if (look.HearingOthers)
            {
                double ringRadius = RingRadius(size);
                dc.DrawEllipse(null, new Pen(new SolidColorBrush(RingColor), RingWidth(size)),
                    new System.Windows.Point(half, half), ringRadius, ringRadius);
            }

            if (look.Blocked)
            {
                // Clip the slash to the circle so its ends don't stick out past the button.
                dc.PushClip(new EllipseGeometry(new System.Windows.Point(half, half), half, half));
                // The gap line takes the circle's own color, so it reads as a break in the mic.
                DrawSlash(dc, size, look.Color);
                dc.Pop();
            }
        }

        // At 96 DPI one drawing unit is one pixel, so the bitmap is exactly size × size pixels.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(dv);
        // Freezing the bitmap makes it read-only.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Draws the slash as two lines: a background-colored one underneath that acts as a gap, and
    /// the white slash on top.
    /// </summary>
    static void DrawSlash(DrawingContext dc, int size, Color background)
    {
        (System.Windows.Point from, System.Windows.Point to) = SlashLine(size);

        dc.DrawLine(RoundPen(new SolidColorBrush(background), SlashGapWidth(size)), from, to);
        dc.DrawLine(RoundPen(Brushes.White, SlashWidth(size)), from, to);
    }

    static Pen RoundPen(Brush brush, double thickness) =>
        new(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

    public static System.Drawing.Icon ToDrawingIcon(BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));

        using var stream = new MemoryStream();
        encoder.Save(stream);
        // Rewinds so the bitmap reads the PNG from its start.
        stream.Position = 0;

        using var bitmap = new System.Drawing.Bitmap(stream);
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }
}

/// <summary>
/// Blocked selects the slash and HearingOthers the ring; Color fills the circle and the gap under
/// the slash.
/// </summary>
internal readonly record struct MicLook(Color Color, bool Blocked, bool HearingOthers = false);
