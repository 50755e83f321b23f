/*
 * Creates a hidden message-only window through a WPF HwndSource and passes every message it
 * receives to MessageReceived. A true result marks the message handled. Dispose detaches the hook
 * before it releases the window.
 */
using System.Windows.Interop;
using System.Windows.Threading;

namespace MicPen.Interop;

/// <summary>
/// ウィンドウメッセージを受け取るメッセージ専用ウィンドウ。
/// MessageReceived が true を返したメッセージは処理済みにする。
/// </summary>
internal sealed class MessageWindow : IDisposable
{
    private readonly HwndSource source;

    public event Func<int, nint, nint, bool>? MessageReceived;

    public MessageWindow(string name)
    {
        var parameters = new HwndSourceParameters(name)
        {
            ParentWindow = NativeMethods.HWND_MESSAGE,
            WindowStyle = 0,
            Width = 0,
            Height = 0,
        };
        source = new HwndSource(parameters);
        source.AddHook(Hook);
    }

    public nint Handle => source.Handle;

    public Dispatcher Dispatcher => source.Dispatcher;

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // If there are several subscribers, only the last handler's return value counts, as with
        // any delegate that returns a value. If there are none, the message stays unhandled.
        if (MessageReceived?.Invoke(msg, wParam, lParam) == true)
            handled = true;
        return nint.Zero;
    }

    public void Dispose()
    {
        source.RemoveHook(Hook);
        source.Dispose();
    }
}
