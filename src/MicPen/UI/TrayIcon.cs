/*
 * Wraps a WinForms NotifyIcon whose picture follows the app state, and turns mouse releases on it
 * into LeftClicked and RightClicked events. The constructor renders each look up front, so
 * SetState only swaps in a cached icon.
 */
using System.Windows.Forms;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace MicPen.UI;

/// <summary>画面右下（通知領域）のアイコン。状態に応じて見た目を変え、左クリックと右クリックを知らせる。</summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon icon;
    private readonly Dictionary<MicLook, Drawing.Icon> icons = new();

    public TrayIcon()
    {
        // Icons are rendered at the system small-icon width, but never below 16 pixels.
        var iconSize = Math.Max(16, SystemInformation.SmallIconSize.Width);
        foreach (var state in Enum.GetValues<AppState>())
        {
            foreach (var ready in new[] { true, false })
            {
                foreach (var hearing in new[] { false, true })
                {
                    var look = IconFactory.LookFor(state, ready, hearing);
                    // Different combinations can map to the same look, and each look is rendered
                    // only once.
                    if (!icons.ContainsKey(look)) icons[look] = IconFactory.ToDrawingIcon(IconFactory.Render(iconSize, look));
                }
            }
        }
        icon = new NotifyIcon
        {
            Icon = icons[IconFactory.LookFor(AppState.Idle, canType: true, hearingOthers: false)],
            Text = "MicPen",
            Visible = true
        };
        icon.MouseUp += (_, e) =>
        {
            // Other buttons, such as the middle one, raise nothing.
            if (e.Button == Forms.MouseButtons.Left) LeftClicked?.Invoke();
            else if (e.Button == Forms.MouseButtons.Right) RightClicked?.Invoke();
        };
    }

    public event Action? LeftClicked;
    public event Action? RightClicked;

    public void SetState(AppState state, bool blocked, bool hearingOthers, string tooltip)
    {
        // The blocked flag is inverted into canType before the look is chosen.
        icon.Icon = icons[IconFactory.LookFor(state, canType: !blocked, hearingOthers)];
        // A 150-character tooltip, for example, is cut to its first 120 characters.
        icon.Text = tooltip.Length <= 120 ? tooltip : tooltip[..120]; // NotifyIcon.Text の上限
    }

    public void Dispose()
    {
        // Hiding the icon first takes it off the notification area before it is released.
        icon.Visible = false;
        icon.Dispose();
    }
}
