/*
 * Closes the IME of the control that has focus in the foreground app, and reopens it on Dispose.
 * TryBegin asks GetGUIThreadInfo about the foreground window's thread and uses its focused window
 * when there is one. It then asks for that window's default IME window and talks to it with
 * WM_IME_CONTROL through SendMessageTimeout, which gives up after 300 ms, or at once if the app is
 * hung. An instance is returned only when the IME was open and the close message went through, so
 * Dispose only reopens an IME this class closed.
 */
using System.Runtime.InteropServices;

namespace MicPen.Interop;

/// <summary>
/// 前面のアプリの IME を一時的にオフにし、Dispose で元のオンに戻します。
/// </summary>
internal sealed class ImeSuspension : IDisposable
{
    private const uint WM_IME_CONTROL = 0x0283;
    private const nint IMC_GETOPENSTATUS = 0x0005;
    private const nint IMC_SETOPENSTATUS = 0x0006;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const uint TimeoutMs = 300;

    [DllImport("imm32.dll")]
    private static extern nint ImmGetDefaultIMEWnd(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, nint lParam, uint flags, uint timeout, out nint result);

    private readonly nint imeWindow;

    private ImeSuspension(nint imeWindow) => this.imeWindow = imeWindow;

    /// <summary>IME がオンならオフにします。オフにしなかった（できなかった）ときは null。</summary>
    public static ImeSuspension? TryBegin()
    {
        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground == nint.Zero)
        {
            return null;
        }
        // IME はフォーカスのある部品のスレッドごとにあるので、分かればそちらに聞く
        var target = foreground;
        var info = new NativeMethods.GUITHREADINFO { cbSize = Marshal.SizeOf<NativeMethods.GUITHREADINFO>() };
        if (NativeMethods.GetGUIThreadInfo(NativeMethods.GetWindowThreadProcessId(foreground, nint.Zero), ref info) && info.hwndFocus != nint.Zero)
        {
            target = info.hwndFocus;
        }
        var imeWindow = ImmGetDefaultIMEWnd(target);
        if (imeWindow == nint.Zero)
        {
            return null;
        }
        if (!Send(imeWindow, IMC_GETOPENSTATUS, 0, out var open) || open == 0)
        {
            return null;
        }
        if (!Send(imeWindow, IMC_SETOPENSTATUS, 0, out _))
        {
            return null;
        }
        return new ImeSuspension(imeWindow);
    }

    private static bool Send(nint imeWindow, nint command, nint value, out nint result)
        => SendMessageTimeout(imeWindow, WM_IME_CONTROL, command, value, SMTO_ABORTIFHUNG, TimeoutMs, out result) != 0;

    /// <summary>
    /// The reply is ignored: if the app hangs or the window is gone, the IME stays closed.
    /// </summary>
    public void Dispose() => Send(imeWindow, IMC_SETOPENSTATUS, 1, out _);
}
