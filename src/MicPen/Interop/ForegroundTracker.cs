/*
 * Keeps the handle of the most recent foreground window that is visible and belongs to another
 * process, so typed text still has a destination after this app's own window comes to the front.
 * The constructor seeds that handle from the current foreground window, then hooks
 * foreground-change events for all processes. Each event runs OnForeground, which replaces the
 * handle only when IsInputTarget accepts the new window, and raises Changed either way. The handle
 * is volatile so readers on other threads see the latest value. Dispose removes the hook.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using MicPen.Core;

namespace MicPen.Interop;

/// <summary>
/// 前面のウィンドウの移り変わりを見張り、最後に前面だったほかのアプリのウィンドウ（文字の入れ先）を覚えます。
/// </summary>
/// <remarks>UI スレッドで作ってください。知らせはそのスレッドのメッセージループに届きます。</remarks>
internal sealed class ForegroundTracker : IDisposable
{
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;

    private delegate void WinEventProc(nint hookHandle, uint eventType, nint hwnd, int idObject, int idChild, uint eventThread, uint eventTime);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc callback, uint idProcess, uint idThread, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(nint hWnd);

    // フックが呼ぶ間、デリゲートが回収されないように持っておく
    private readonly WinEventProc callback;
    private nint hook;
    private volatile nint lastExternalWindow;

    public event Action? Changed;

    public ForegroundTracker()
    {
        callback = OnForeground;
        var foreground = NativeMethods.GetForegroundWindow();
        if (IsInputTarget(foreground))
        {
            lastExternalWindow = foreground;
        }
        // Process and thread ids of 0 mean every process and thread. Out-of-context delivery runs
        // the callback in this process, through the creating thread's message loop.
        hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, nint.Zero, callback, 0, 0, WINEVENT_OUTOFCONTEXT);
        // On failure the tracker keeps only the seeded handle: it never updates and Changed never
        // fires.
        if (hook == nint.Zero)
        {
            Log.Warn("前面のウィンドウの見張りを始められませんでした");
        }
    }

    /// <summary>最後に前面だった、ほかのアプリのウィンドウ。文字はここへ入れる。</summary>
    public nint LastExternalWindow => lastExternalWindow;

    private void OnForeground(nint hookHandle, uint eventType, nint hwnd, int idObject, int idChild, uint eventThread, uint eventTime)
    {
        if (IsInputTarget(hwnd))
        {
            lastExternalWindow = hwnd;
        }
        Changed?.Invoke();
    }

    /// <summary>文字の入れ先になれるウィンドウか（あって見えている、MicPen 以外のアプリのウィンドウ）。</summary>
    public static bool IsInputTarget(nint hwnd)
    {
        if (hwnd == nint.Zero || !NativeMethods.IsWindow(hwnd) || !IsWindowVisible(hwnd))
        {
            return false;
        }
        // A result of 0 means the window's process could not be read, and that also rejects the
        // window.
        return NativeMethods.GetWindowThreadProcessId(hwnd, out var processId) != 0 && processId != (uint)Environment.ProcessId;
    }

    /// <summary>ウィンドウのアプリのプロセス名。わからなければ null。</summary>
    public static string? GetProcessName(nint hwnd)
    {
        if (hwnd == nint.Zero || NativeMethods.GetWindowThreadProcessId(hwnd, out var processId) == 0)
        {
            return null;
        }
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception)
        {
            // 調べている間に終わったプロセスなど
            return null;
        }
    }

    public void Dispose()
    {
        if (hook != nint.Zero)
        {
            UnhookWinEvent(hook);
            // Zeroing the field makes a second Dispose do nothing.
            hook = nint.Zero;
        }
    }
}
