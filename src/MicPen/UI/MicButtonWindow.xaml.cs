/*
 * Code-behind for a small round mic button that shows the app state and can be dragged around the
 * screen or clicked. SetState stores the state, the blocked flag and the hearing-others flag.
 * UpdateLook turns them into an animated fill color, a slash and a fading ring, and a spinner
 * turns while transcribing. A press on Root goes through BeginPress and OnMouseMove, then to
 * EndPress on button release or capture loss. EndPress raises Moved after a drag, or Clicked or
 * RightClicked after a press that stayed within the threshold. Positions are clamped to the
 * working area of the monitor under the button's center.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MicPen.Interop;

namespace MicPen.UI;

public partial class MicButtonWindow
{
    /// <summary>
    /// Movement is measured in physical screen pixels from GetCursorPos; a press turns into a drag
    /// once either axis moves more than 4 px, so dx = 5 starts a drag and dx = 4 does not.
    /// </summary>
    private const int DragThresholdPx = 4;
    private const double CircleSize = 46;  // the .xaml Circle's width/height

    /// <summary>
    /// Cursor position in screen pixels at press time. Non-null means a press is in progress: it
    /// blocks a second BeginPress and gates OnMouseMove and EndPress.
    /// </summary>
    private NativeMethods.POINT? pressPoint;
    private MouseButton pressButton;
    /// <summary>
    /// The window position in DIPs at press time; each drag step is computed from this origin plus
    /// the total cursor delta, not from the previous step.
    /// </summary>
    private double pressLeft;
    private double pressTop;
    private bool dragging;

    private AppState state;
    private bool blocked;
    private bool hearingOthers;
    /// <summary>
    /// Nullable so the first UpdateLook always runs the ring fade, since null matches neither true
    /// nor false.
    /// </summary>
    private bool? ringShown;

    public MicButtonWindow()
    {
        InitializeComponent();

        MicIcon.Data = Geometry.Parse(IconFactory.MicPathData);
        LayoutSlash();
        LayoutRing();

        // Once the handle exists the window is made non-activating, with click-through off so the
        // button still gets mouse input.
        SourceInitialized += (_, _) => WindowStyles.MakeNoActivate(this, false);
        Root.MouseLeftButtonDown += (_, e) => BeginPress(e, MouseButton.Left);
        Root.MouseRightButtonDown += (_, e) => BeginPress(e, MouseButton.Right);
        Root.MouseMove += OnMouseMove;
        Root.MouseLeftButtonUp += (_, e) => OnButtonUp(e, MouseButton.Left);
        Root.MouseRightButtonUp += (_, e) => OnButtonUp(e, MouseButton.Right);
        // Capture loss ends the press without raising a click, but a drag in progress is still
        // settled and reported.
        Root.LostMouseCapture += (_, _) => EndPress(fromCaptureLoss: true);
        Root.MouseEnter += (_, _) => UpdateLook();
        Root.MouseLeave += (_, _) => UpdateLook();
    }

    private void LayoutSlash()
    {
        var (from, to) = IconFactory.SlashLine(CircleSize);
        foreach (var line in new[] { SlashGap, SlashLine })
        {
            (line.X1, line.Y1) = (from.X, from.Y);
            (line.X2, line.Y2) = (to.X, to.Y);
        }

        SlashGap.StrokeThickness = IconFactory.SlashGapWidth(CircleSize);
        SlashLine.StrokeThickness = IconFactory.SlashWidth(CircleSize);
        // A circle of radius 23 centered at (23, 23), which is half of CircleSize, keeps the slash
        // inside the button's circle.
        Slash.Clip = new EllipseGeometry(new Point(23, 23), 23, 23);
    }

    private void LayoutRing()
    {
        double width = IconFactory.RingWidth(CircleSize);
        // WPF draws an Ellipse's stroke inside its bounds, so adding half the stroke width puts
        // the middle of the stroke at RingRadius from the center.
        double diameter = (IconFactory.RingRadius(CircleSize) + width / 2) * 2;
        Ring.Width = diameter;
        Ring.Height = diameter;
        Ring.StrokeThickness = width;
        var ringBrush = new SolidColorBrush(IconFactory.RingColor);
        ringBrush.Freeze();
        Ring.Stroke = ringBrush;
    }

    public event Action? Clicked;
    public event Action? RightClicked;
    public event Action<double, double>? Moved;

    public Point Center => new(Left + Width / 2, Top + Height / 2);

    public void SetState(AppState newState, bool isBlocked, bool isHearingOthers, string tooltip)
    {
        state = newState;
        blocked = isBlocked;
        hearingOthers = isHearingOthers;
        Root.ToolTip = tooltip;
        UpdateLook();

        if (state == AppState.Transcribing)
        {
            Spinner.Visibility = Visibility.Visible;
            SpinnerRotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        else
        {
            // Passing null removes the endless rotation, so the angle returns to its base value.
            SpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            Spinner.Visibility = Visibility.Hidden;
        }
    }

    private void UpdateLook()
    {
        MicLook look = IconFactory.LookFor(state, !blocked, hearingOthers);
        // The hover color replaces the look's color only when that color is exactly the idle
        // color; colors for other states are not changed by hovering.
        Color color = look.Color == IconFactory.IdleColor && Root.IsMouseOver
            ? IconFactory.IdleHoverColor : look.Color;

        // One frozen animation drives both the circle and the slash-gap brushes, so the gap around
        // the slash fades to the same color as the circle over 150 ms.
        var colorAnimation = new ColorAnimation(color, TimeSpan.FromMilliseconds(150));
        colorAnimation.Freeze();
        CircleBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
        SlashGapBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);

        Slash.Visibility = look.Blocked ? Visibility.Visible : Visibility.Hidden;

        // The fade starts only when hearing-others changes, so repeated SetState calls do not
        // restart it; the ring fades in over 200 ms and out over 400 ms.
        if (ringShown != look.HearingOthers)
        {
            ringShown = look.HearingOthers;
            var fade = new DoubleAnimation(look.HearingOthers ? 1 : 0,
                TimeSpan.FromMilliseconds(look.HearingOthers ? 200 : 400));
            fade.Freeze();
            Ring.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    /// <summary>left/top in WPF units (DIPs). Defaults to bottom-right of the work area.</summary>
    public void PlaceAt(double? left, double? top)
    {
        // With no saved position the button sits 24 DIPs in from the bottom-right corner of the
        // primary work area before it is clamped.
        Rect workArea = SystemParameters.WorkArea;
        (double clampedLeft, double clampedTop) =
            ClampToWorkArea(left ?? workArea.Right - Width - 24, top ?? workArea.Bottom - Height - 24);
        Left = clampedLeft;
        Top = clampedTop;
    }

    private (double Left, double Top) ClampToWorkArea(double left, double top)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // Screen.FromPoint takes physical pixels, so the window center is scaled from DIPs to
        // pixels. At a scale of 1.5, a center of (100, 200) DIPs becomes (150, 300) px. The
        // working area that comes back is then scaled back to DIPs.
        System.Drawing.Rectangle area = System.Windows.Forms.Screen.FromPoint(
            new System.Drawing.Point((int)Math.Round((left + Width / 2) * dpi.DpiScaleX),
                                     (int)Math.Round((top + Height / 2) * dpi.DpiScaleY))).WorkingArea;

        double minLeft = area.Left / dpi.DpiScaleX;
        double minTop = area.Top / dpi.DpiScaleY;
        double maxLeft = area.Right / dpi.DpiScaleX - Width;
        double maxTop = area.Bottom / dpi.DpiScaleY - Height;
        // If the window is larger than the area, the max would fall below the min and Math.Clamp
        // would throw; Math.Max pins the window to the top-left edge instead.
        return (Math.Clamp(left, minLeft, Math.Max(minLeft, maxLeft)),
                Math.Clamp(top, minTop, Math.Max(minTop, maxTop)));
    }

    private void BeginPress(MouseButtonEventArgs e, MouseButton button)
    {
        e.Handled = true;
        // A press with another button while one is already held is ignored, as is a press whose
        // cursor position can't be read.
        if (pressPoint != null || !NativeMethods.GetCursorPos(out NativeMethods.POINT screenPoint)) return;

        pressPoint = screenPoint;
        pressButton = button;
        pressLeft = Left;
        pressTop = Top;
        dragging = false;
        // Capture keeps mouse moves and the button release coming even when the cursor leaves the
        // window during a drag.
        Root.CaptureMouse();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (pressPoint is not { } start || !NativeMethods.GetCursorPos(out NativeMethods.POINT cursor))
            return;

        int dx = cursor.X - start.X;
        int dy = cursor.Y - start.Y;

        if (!dragging && (Math.Abs(dx) > DragThresholdPx || Math.Abs(dy) > DragThresholdPx))
        {
            dragging = true;
            Root.Cursor = Cursors.SizeAll;
        }

        if (!dragging) return;

        // The pixel delta is divided by the DPI scale to get DIPs: dx = 30 at a scale of 1.5 moves
        // the window 20 DIPs.
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        (double newLeft, double newTop) =
            ClampToWorkArea(pressLeft + dx / dpi.DpiScaleX, pressTop + dy / dpi.DpiScaleY);
        Left = newLeft;
        Top = newTop;
    }

    private void OnButtonUp(MouseButtonEventArgs e, MouseButton button)
    {
        e.Handled = true;
        // Releasing a button other than the one that started the press does nothing.
        if (pressPoint == null || button != pressButton) return;

        EndPress(fromCaptureLoss: false);
    }

    private void EndPress(bool fromCaptureLoss)
    {
        if (pressPoint == null) return;  // WPF can fire LostMouseCapture more than once

        // Cleared first, so the LostMouseCapture raised by ReleaseMouseCapture re-enters EndPress
        // and returns at once.
        pressPoint = null;
        bool wasDragging = dragging;
        dragging = false;
        Root.Cursor = Cursors.Hand;
        if (Root.IsMouseCaptured) Root.ReleaseMouseCapture();

        if (wasDragging)
        {
            PlaceAt(Left, Top);  // clamp once more and settle
            // Listeners get the settled position in DIPs.
            Moved?.Invoke(Left, Top);
            return;
        }

        // A press ended by capture loss without a drag raises no click.
        if (!fromCaptureLoss)
        {
            if (pressButton == MouseButton.Right) RightClicked?.Invoke();
            else Clicked?.Invoke();
        }
    }
}
