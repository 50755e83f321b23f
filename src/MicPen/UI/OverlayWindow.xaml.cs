using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MicPen.Interop;

namespace MicPen.UI;

/// <summary>
/// Click-through, non-activating layer around the mic button: recording ripples,
/// short notices and the transcript preview.
/// </summary>
public partial class OverlayWindow
{
    // WPF px, relative to this window's top-left corner.
    private const double CenterX = 380;
    private const double CenterY = 110;
    private const double ButtonDiameter = 46;
    private const double BubbleGap = 38;
    private const int MaxPreviewChars = 90;

    private static readonly Brush ErrorDot = Frozen(Color.FromRgb(0xFF, 0x5A, 0x5F));
    private static readonly Brush WarningDot = Frozen(Color.FromRgb(0xF5, 0x9E, 0x0B));
    private static readonly Brush InfoDot = Frozen(Color.FromRgb(0x6C, 0xB6, 0xFF));

    private readonly DispatcherTimer noticeTimer = new();

    private AppState state;
    private bool noticeVisible;
    private double targetLevel;
    private double smoothLevel;
    private bool animating;

    public OverlayWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowStyles.MakeNoActivate(this, clickThrough: true);

        noticeTimer.Tick += (_, _) => { noticeTimer.Stop(); noticeVisible = false; Refresh(); };

        LayoutRipples(level: 0, breath: 0);
    }

    /// <summary>Reposition so the overlay's center lines up with the button's current Center.</summary>
    public void MoveTo(Point buttonCenter)
    {
        Left = buttonCenter.X - CenterX;
        Top = buttonCenter.Y - CenterY;

        bool crossesScreen = buttonCenter.X + BubbleGap + Bubble.MaxWidth
            > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth;

        // Near the right edge of the virtual screen the bubble and preview open to the
        // left of the button instead of to its right.
        foreach (Border border in new[] { Bubble, Preview })
        {
            border.HorizontalAlignment = crossesScreen ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            border.Margin = crossesScreen
                ? new Thickness(0, 0, Width - CenterX + BubbleGap, 0)
                : new Thickness(CenterX + BubbleGap, 0, 0, 0);
        }
    }

    public void ShowPreview(string text)
    {
        PreviewText.Text = text.Length > MaxPreviewChars ? "…" + text[^MaxPreviewChars..] : text;
        Refresh();
    }

    public void SetState(AppState newState)
    {
        state = newState;
        if (state == AppState.Recording) { noticeTimer.Stop(); noticeVisible = false; }  // a pending notice is dropped once recording begins
        targetLevel = 0;
        Refresh();
    }

    /// <summary>rms of the mic signal; maps -60..-22 dBFS to a level in [0,1].</summary>
    public void SetLevel(float rms)
    {
        double db = 20 * Math.Log10(Math.Max(rms, 1e-5));
        targetLevel = Math.Clamp((db + 60) / 38.0, 0, 1);
    }

    /// <summary>Shows a one-line notice in the bubble for a few seconds.</summary>
    public void ShowNotice(string message, NoticeKind kind)
    {
        noticeVisible = true;
        BubbleText.Text = message;
        BubbleDot.Fill = kind switch
        {
            NoticeKind.Warning => WarningDot,
            NoticeKind.Error => ErrorDot,
            _ => InfoDot,
        };
        noticeTimer.Stop();
        noticeTimer.Interval = TimeSpan.FromSeconds(kind == NoticeKind.Info ? 3 : 6);
        noticeTimer.Start();
        Refresh();
    }

    private void Refresh()
    {
        bool recording = state == AppState.Recording;
        Ripples.Visibility = recording ? Visibility.Visible : Visibility.Hidden;
        SetAnimating(recording);

        bool previewVisible = PreviewText.Text.Length > 0 && state != AppState.Idle;
        Preview.Visibility = previewVisible ? Visibility.Visible : Visibility.Hidden;
        Bubble.Visibility = noticeVisible && !previewVisible ? Visibility.Visible : Visibility.Hidden;  // a notice that would overlay the preview loses

        bool showing = state != AppState.Idle || noticeVisible;
        if (showing && !IsVisible) Show();
        else if (!showing && IsVisible) Hide();
    }

    private void SetAnimating(bool on)
    {
        if (on == animating) return;
        animating = on;
        if (on)
        {
            smoothLevel = 0;
            CompositionTarget.Rendering += OnRendering;
        }
        else
        {
            CompositionTarget.Rendering -= OnRendering;
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        double rate = targetLevel > smoothLevel ? 0.45 : 0.07;  // fast rise, slow decay
        smoothLevel += (targetLevel - smoothLevel) * rate;

        // Breathing wave in [0,1], added on top of the level-driven size.
        double breath = (Math.Sin(Environment.TickCount64 / 1000.0 * Math.PI * 1.4) + 1) / 2;
        LayoutRipples(smoothLevel, breath);
    }

    // Glow and two rings centered on (CenterX, CenterY), each growing with level and breath.
    private void LayoutRipples(double level, double breath)
    {
        Place(Glow, ButtonDiameter + 6 + level * 34 + breath * 4);
        Place(Ring1, ButtonDiameter + 8 + level * 56 + breath * 6);
        Place(Ring2, ButtonDiameter + 14 + level * 96 + breath * 8);
    }

    private static void Place(FrameworkElement element, double diameter)
    {
        element.Width = diameter;
        element.Height = diameter;
        Canvas.SetLeft(element, CenterX - diameter / 2);
        Canvas.SetTop(element, CenterY - diameter / 2);
    }

    private static Brush Frozen(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }
}
