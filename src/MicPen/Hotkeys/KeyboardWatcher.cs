/*
 * Installs low-level keyboard and mouse hooks on a dedicated background thread and passes real,
 * non-injected key presses to TripleCtrlDetector and TalkKeyGate, turning their results into
 * events. The constructor starts the thread and waits up to two seconds for the hooks to be
 * installed. When the gate says Swallow, the hook returns 1 so the input is not passed on. When it
 * says Replay, the held talk-key press and then the current key or click are re-sent with
 * SendInput, and the hooks ignore that input because it is injected. All events are raised on the
 * hook thread.
 */
using System.Runtime.InteropServices;
using MicPen.Core;
using static MicPen.Interop.NativeMethods;

namespace MicPen.Hotkeys;

/// <summary>キーボード入力の見張り。緊急停止（Ctrl 3 回）と話すキーの割り込み手を受け持ちます。</summary>
/// <remarks>
/// フックはスレッドが止まると外れるため、見張り専用のスレッドでメッセージループを回します。
/// 話すキーの押し下げは抑えておき、押している間に他のキーやクリックが来たら、抑えていた
/// 話すキーの押し下げを先に送り、続けてそのキーやクリックを送ります（<see cref="TalkKeyGate"/>）。
/// </remarks>
internal sealed class KeyboardWatcher : IDisposable
{
    /// <summary>
    /// This bit in MSLLHOOKSTRUCT.flags marks synthesized mouse input.
    /// </summary>
    private const uint LLMHF_INJECTED = 0x01;
    private const int WM_MOUSEWHEEL = 0x020A;
    private const int WM_MOUSEHWHEEL = 0x020E;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    private const uint MOUSEEVENTF_HWHEEL = 0x1000;

    public event Action? TripleCtrl;
    public event Action? TalkKeyDown;
    public event Action? TalkKeyUp;
    public event Action? TalkKeyCombined;

    /// <summary>
    /// The field is volatile because TalkKey can be set from any thread while the hook thread reads
    /// it.
    /// </summary>
    private volatile int talkKey;

    /// <summary>話すキーの仮想キーコード。0 なら見張らない。</summary>
    public int TalkKey
    {
        get => talkKey;
        set => talkKey = value;
    }

    private readonly TripleCtrlDetector detector = new();
    private readonly TalkKeyGate gate = new();
    /// <summary>
    /// The delegates are kept in fields so they are not garbage-collected while the native hooks
    /// still point at them.
    /// </summary>
    private LowLevelKeyboardProc? keyProc;
    private LowLevelKeyboardProc? mouseProc;
    /// <summary>
    /// This stays 0 until the keyboard hook is installed, and Dispose posts nothing while it is 0.
    /// </summary>
    private uint threadId;
    private readonly ManualResetEventSlim ready = new();

    public KeyboardWatcher()
    {
        new Thread(Run) { IsBackground = true, Name = "MicPen.KeyboardWatcher" }.Start();
        // If the wait times out, the constructor returns anyway and the hooks may not be installed
        // yet.
        ready.Wait(TimeSpan.FromSeconds(2));
    }

    private void Run()
    {
        keyProc = OnKey;
        mouseProc = OnMouse;
        // GetModuleHandle(null) gives the module handle of the process's executable, which
        // SetWindowsHookEx needs.
        var module = GetModuleHandle(null);
        var hook = SetWindowsHookEx(WH_KEYBOARD_LL, keyProc, module, 0);
        // Setting ready here keeps the constructor from waiting the full timeout, and threadId
        // stays 0.
        if (hook == IntPtr.Zero)
        {
            Log.Warn($"緊急停止（Ctrl を 3 回）のためのキーの見張りを始められませんでした（{new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message}）");
            ready.Set();
            return;
        }
        // 話すキーを押したままのクリックを見張る
        var mouseHook = SetWindowsHookEx(WH_MOUSE_LL, mouseProc, module, 0);
        // A failed mouse hook is only logged; keyboard watching carries on without click handling.
        if (mouseHook == IntPtr.Zero)
        {
            Log.Warn($"話すキーとクリックを一緒に押したのを見られません（{new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message}）");
        }
        threadId = GetCurrentThreadId();
        ready.Set();
        // Low-level hook callbacks are delivered through this thread's message loop. GetMessage
        // returns 0 on WM_QUIT and -1 on error, and either result ends the loop so the hooks are
        // removed here.
        while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }
        if (mouseHook != IntPtr.Zero) UnhookWindowsHookEx(mouseHook);
        UnhookWindowsHookEx(hook);
    }

    private IntPtr OnKey(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            KBDLLHOOKSTRUCT info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(data);
            // 合成されたキー（自分で送り直した物も含む）は見ない
            bool down, up;
            // Input produced by Send is injected, so replayed keys never reach the detector or the
            // gate a second time.
            if ((info.flags & LLKHF_INJECTED) == 0)
            {
                switch ((int)message)
                {
                    case WM_KEYDOWN:
                    case WM_SYSKEYDOWN:
                        down = true; up = false;
                        break;
                    case WM_KEYUP:
                    case WM_SYSKEYUP:
                        down = false; up = true;
                        break;
                    default:
                        down = up = false;
                        break;
                }
                // Other keyboard messages pass through untouched.
                if (down | up)
                {
                    // Ctrl かどうかを見分けて緊急停止の見張りへ渡す
                    var vk = (int)info.vkCode;
                    bool isCtrl = vk is VK_CONTROL or VK_LCONTROL or VK_RCONTROL;
                    // TickCount64 gives millisecond times for the detector's hold and gap limits.
                    bool fire = detector.OnKey(isCtrl, down, Environment.TickCount64);
                    if (fire) TripleCtrl?.Invoke();
                    // The latest talk key is copied in before each event, so a change takes effect
                    // on the next key.
                    gate.TalkKey = talkKey;
                    bool extended = (info.flags & LLKHF_EXTENDED) != 0;
                    // Triple-Ctrl detection runs before the gate, so a Ctrl press that gets
                    // swallowed still counts as a tap.
                    var (action, happened) = gate.OnKey(vk, (int)info.scanCode, extended, down);
                    Raise(happened);
                    if (action == TalkKeyAction.Swallow) return 1;
                    if (action == TalkKeyAction.Replay)
                    {
                        // 話すキーを押したまま他のキーが押されたので、抑えていた話すキーの押し下げを
                        // 先に送り、続けて今のキーを送る
                        Send(HeldKeyDown(), Keyboard(vk, (int)info.scanCode, extended, up: false));
                        return 1;
                    }
                }
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        // When no talk key is set, clicks are passed on without being decoded.
        if (code >= 0 && talkKey != 0)
        {
            MSLLHOOKSTRUCT info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(data);
            // 合成されたマウス操作は見ない
            if ((info.flags & LLMHF_INJECTED) == 0 && MouseDown((int)message, info.mouseData) is { } click)
            {
                // OnClick returns Replay only for the first click while a modifier talk key is
                // held. Every other click passes.
                var (action, happened) = gate.OnClick();
                Raise(happened);
                if (action == TalkKeyAction.Replay)
                {
                    // 抑えていた話すキーの押し下げを送ってからクリックを送る
                    Send(HeldKeyDown(), click);
                    return 1;
                }
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private void Raise(TalkKeyEvent happened)
    {
        switch (happened)
        {
            case TalkKeyEvent.Down: TalkKeyDown?.Invoke(); break;
            case TalkKeyEvent.Up: TalkKeyUp?.Invoke(); break;
            case TalkKeyEvent.Combined: TalkKeyCombined?.Invoke(); break;
        }
    }

    private INPUT HeldKeyDown()
        => Keyboard(gate.HeldVk, gate.HeldScan, gate.HeldExtended, up: false);

    private static INPUT Keyboard(int vk, int scan, bool extended, bool up)
        => new()
        {
            type = INPUT_KEYBOARD,
            U = new InputUnion
            {
                ki = new KEYBDINPUT
                {
                    wVk = (ushort)vk,
                    wScan = (ushort)scan,
                    dwFlags = (up ? KEYEVENTF_KEYUP : 0) | (extended ? KEYEVENTF_EXTENDEDKEY : 0),
                },
            },
        };

    /// <summary>ボタンの押し下げとホイールに対応する送信動作を返します。それ以外は null。</summary>
    private static INPUT? MouseDown(int message, uint mouseData)
    {
        // The high word holds the signed wheel delta or the X button number. Going through short
        // keeps a negative delta such as -120 correctly sign-extended.
        uint data = (uint)((short)(mouseData >> 16)); // ホイールの回転量・戻る/進む のボタン番号
        (uint Flags, uint Data)? action = message switch
        {
            WM_LBUTTONDOWN => (MOUSEEVENTF_LEFTDOWN, 0u),
            WM_RBUTTONDOWN => (MOUSEEVENTF_RIGHTDOWN, 0u),
            WM_MBUTTONDOWN => (MOUSEEVENTF_MIDDLEDOWN, 0u),
            WM_XBUTTONDOWN => (MOUSEEVENTF_XDOWN, data),
            WM_MOUSEWHEEL => (MOUSEEVENTF_WHEEL, data),
            WM_MOUSEHWHEEL => (MOUSEEVENTF_HWHEEL, data),
            _ => null,
        };
        // Button releases, moves and other messages return null, so the hook passes them on.
        if (action is not { } found) return null;
        return new INPUT
        {
            type = INPUT_MOUSE,
            U = new InputUnion { mi = new MOUSEINPUT { dwFlags = found.Flags, mouseData = found.Data } },
        };
    }

    /// <summary>
    /// The count returned by SendInput is discarded.
    /// </summary>
    private static void Send(params INPUT[] inputs)
        => _ = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());

    public void Dispose()
    {
        // メッセージループを止めてからフックを外します（フックを外すのはフックを張ったスレッドの役目）
        if (threadId != 0) PostThreadMessage(threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        ready.Dispose();
    }
}
