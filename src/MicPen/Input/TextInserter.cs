/*
 * Puts dictated text into another application's focused window by sending keystrokes. InsertAsync
 * pastes through the clipboard with Ctrl+V and restores the earlier clipboard unless something
 * else copied meanwhile. If the clipboard cannot be written, it types each character with
 * SendInput, with the IME suspended when possible. StreamAsync, PressKeysAsync and EndStreamAsync
 * form a session in which the clipboard is saved once at the start and restored at the end.
 * PrepareTargetAsync brings the last external window back to the front first, and when Practice is
 * set, text goes to that callback and no window, clipboard or key is touched.
 */
using System.Runtime.InteropServices;
using MicPen.Core;
using MicPen.Interop;
using MicPen.Transcription;
using static MicPen.Interop.NativeMethods;

namespace MicPen.Input;

/// <summary>
/// 入力先を調べた結果。調べられないときは入れられるとみなす。
/// </summary>
internal readonly record struct TextFieldCheck(bool CanType, string Reason, string App, long ElapsedMs)
{
    /// <summary>
    /// Joins app name, reason and elapsed milliseconds into one status line.
    /// </summary>
    public string Text => $"前面: {App}、{Reason}、{ElapsedMs} ms";
}

/// <summary>
/// 文字を入力先に入れる。貼り付けで入れ、クリップボードと IME に触れたら戻す。
/// 貼り付けられないときは、1 文字ずつ直接入力する。
/// </summary>
internal sealed class TextInserter : ILiveTextOutput
{
    private readonly ForegroundTracker tracker;
    /// <summary>
    /// Passed as the owner window to every clipboard capture, write and restore.
    /// </summary>
    private readonly nint clipboardOwner;

    // 話しながら入れている間の、クリップボードの退避と記録
    private ClipboardNative.Snapshot? streamOriginal;
    private StreamStats? streamStats;
    /// <summary>
    /// True from the first StreamAsync until EndStreamAsync; streamStats is set exactly while it is
    /// true.
    /// </summary>
    private bool streaming;
    /// <summary>
    /// Clipboard sequence number right after the latest stream paste; 0 means no chunk went through
    /// the clipboard.
    /// </summary>
    private uint streamSequence;

    public TextInserter(ForegroundTracker tracker, nint clipboardOwner)
    {
        this.tracker = tracker;
        this.clipboardOwner = clipboardOwner;
    }

    /// <summary>
    /// When set, InsertAsync and StreamAsync hand their text here, PressKeysAsync sends only a bare
    /// Enter as a newline, and PrepareTargetAsync and EndStreamAsync do nothing.
    /// </summary>
    public Action<string>? Practice { get; set; }

    /// <summary>
    /// 入力先を返す。前面が入力先でないときは、最後の入力先を前面に戻しに行く。
    /// </summary>
    public async Task<nint> PrepareTargetAsync()
    {
        if (Practice != null)
        {
            return nint.Zero;
        }
        var foreground = GetForegroundWindow();
        if (ForegroundTracker.IsInputTarget(foreground))
        {
            return foreground;
        }
        // If neither the foreground nor the remembered window is an input target, the foreground
        // is returned and focus is left alone.
        var target = tracker.LastExternalWindow;
        if (!ForegroundTracker.IsInputTarget(target))
        {
            return foreground;
        }
        SetForegroundWindow(target);

        // A plain SetForegroundWindow comes first and ForceForeground only if it has not taken
        // effect; the target is returned even when both fail, after a warning.
        if (!await WaitForegroundAsync(target))
        {
            Log.Info("入力先を前面に戻せなかったので、別の方法で試します");
            ForceForeground(target, foreground);
            if (!await WaitForegroundAsync(target))
            {
                Log.Warn("入力先のアプリを前面に戻せませんでした");
            }
        }
        await Task.Delay(50);
        return target;
    }

    private static async Task<bool> WaitForegroundAsync(nint hwnd)
    {
        // Ten polls 20 ms apart plus a final check give the window about 200 ms to come to the
        // front.
        for (var i = 0; i < 10; i++)
        {
            if (GetForegroundWindow() == hwnd)
            {
                return true;
            }
            await Task.Delay(20);
        }
        return GetForegroundWindow() == hwnd;
    }

    /// <summary>
    /// SetForegroundWindow は、呼んだプロセスが前面でないと前面にならない。
    /// 前面のスレッドにアタッチして前面にする。
    /// </summary>
    private static void ForceForeground(nint target, nint currentForeground)
    {
        var me = GetCurrentThreadId();
        var other = GetWindowThreadProcessId(currentForeground, 0);
        // Attaches only when the foreground thread is known and is not this thread; the finally
        // block detaches again, so the two input queues are not left joined.
        var attached = other != 0 && other != me && AttachThreadInput(me, other, true);
        try
        {
            BringWindowToTop(target);
            SetForegroundWindow(target);
        }
        finally
        {
            if (attached)
            {
                AttachThreadInput(me, other, false);
            }
        }
    }

    public async Task InsertAsync(string text)
    {
        var sink = Practice;
        if (sink != null)
        {
            sink(text);
            return;
        }
        // Runs first because a still-held hotkey modifier would merge with the sent keys; Ctrl+V
        // with Shift down becomes Ctrl+Shift+V.
        await WaitForModifiersReleasedAsync();
        var app = ForegroundApp();
        // null means the clipboard could not be written; any other value is the restore label for
        // the log.
        var mode = await PasteAsync(text);
        if (mode != null)
        {
            Log.Info($"入力: 貼り付け {text.Length} 文字 → {app}（クリップボード: {mode}）");
            return;
        }
        var imeClosed = await TypeAsync(text);
        Log.Info($"入力: 1文字ずつ {text.Length} 文字 → {app}{(imeClosed ? "（IME を一時的にオフ）" : "")}");
    }

    private static string ForegroundApp() =>
        ForegroundTracker.GetProcessName(GetForegroundWindow()) ?? "不明";

    /// <summary>話しながら入力する。クリップボードは最初に一度だけ退避し、話し終わりに戻す</summary>
    public async Task StreamAsync(string text)
    {
        var sink = Practice;
        if (sink != null)
        {
            sink(text);
            return;
        }
        await WaitForModifiersReleasedAsync();
        // Only the first chunk of a session captures the clipboard, so later chunks do not save
        // the text pasted before them.
        if (!streaming)
        {
            streaming = true;
            streamStats = new StreamStats(ForegroundApp());
            streamOriginal = ClipboardNative.Capture(clipboardOwner);
        }
        streamStats!.Count += 1;
        streamStats.Characters += text.Length;
        if (!ClipboardNative.SetText(clipboardOwner, text, true))
        {
            Log.Warn("クリップボードに書けなかったので、1文字ずつ入力します");
            if (await TypeAsync(text))
            {
                streamStats.ImeClosed = true;
            }
            return;
        }
        // Recorded after every paste, so EndStreamAsync compares against the latest write.
        streamSequence = ClipboardNative.SequenceNumber;
        SendCtrlV();
        // The clipboard is not restored per chunk, so the pause is shorter than InsertAsync's 500
        // ms.
        await Task.Delay(150);
    }

    public async Task PressKeysAsync(Hotkeys.Hotkey keys)
    {
        var sink = Practice;
        if (sink != null)
        {
            if (keys.Key == System.Windows.Input.Key.Enter && keys.Modifiers == System.Windows.Input.ModifierKeys.None)
            {
                sink("\n");
            }
            return;
        }
        await WaitForModifiersReleasedAsync();
        var modifiers = new List<int>();
        if (keys.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
        {
            modifiers.Add(VK_CONTROL);
        }
        if (keys.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt))
        {
            modifiers.Add(VK_MENU);
        }
        if (keys.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
        {
            modifiers.Add(VK_SHIFT);
        }
        if (keys.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows))
        {
            modifiers.Add(VK_LWIN);
        }
        var key = (int)keys.VirtualKey;
        var sequence = new List<INPUT>();
        // Ctrl+Shift+Enter sends Ctrl down, Shift down, Enter down, Enter up, Shift up, Ctrl up;
        // modifiers are released in reverse order.
        sequence.AddRange(modifiers.Select(vk => Key(vk, false)));
        sequence.Add(Key(key, false));
        sequence.Add(Key(key, true));
        sequence.AddRange(modifiers.Reverse<int>().Select(vk => Key(vk, true)));
        SendKeys([.. sequence]);
        // Inside a session the key name joins the totals logged by EndStreamAsync; otherwise it is
        // logged now.
        if (streamStats != null)
        {
            streamStats.Keys.Add(keys.ToString());
        }
        else
        {
            Log.Info($"入力: キー {keys} → {ForegroundApp()}");
        }
        await Task.Delay(100);
    }

    /// <summary>話しながら入力を終える。退避したクリップボードを、コピーされていなければ戻す</summary>
    public async Task EndStreamAsync()
    {
        if (Practice != null)
        {
            return;
        }
        if (!streaming)
        {
            return;
        }
        // The session is cleared before the await, so a later StreamAsync starts a new one with a
        // fresh capture.
        streaming = false;
        var stats = streamStats!;
        streamStats = null;
        // Stays at "unused" when no chunk went through the clipboard, as when every chunk was
        // typed.
        var mode = "使っていない";
        // 少し待ってから、自分の貼り付けが最後に書いたクリップボードのままなら戻す
        if (streamSequence != 0)
        {
            await Task.Delay(350);
            mode = RestoreIfUnchanged(streamOriginal, streamSequence);
        }
        streamOriginal = null;
        streamSequence = 0;
        Log.Info($"入力: 話しながら {stats.Count} 回・{stats.Characters} 文字{(stats.Keys.Count > 0 ? "・キー " + string.Join("、", stats.Keys) : "")} → {stats.App}（クリップボード: {mode}{(stats.ImeClosed ? "、IME を一時的にオフ" : "")}）");
    }

    /// <summary>
    /// The sequence number changes on each clipboard write, so a mismatch means another write came
    /// after our paste and the newer content is kept. The returned label is used only in logs.
    /// </summary>
    private string RestoreIfUnchanged(ClipboardNative.Snapshot? original, uint sequence)
    {
        if (original == null)
        {
            return "退避できなかったので戻していない";
        }
        if (ClipboardNative.SequenceNumber != sequence)
        {
            return "ほかでコピーされたので戻していない";
        }
        return ClipboardNative.Restore(clipboardOwner, original) ? "元に戻した" : "戻せなかった";
    }

    private sealed class StreamStats
    {
        public StreamStats(string app) => App = app;
        public string App { get; }
        public int Count { get; set; }
        public int Characters { get; set; }
        public List<string> Keys { get; } = [];
        public bool ImeClosed { get; set; }
    }

    private static void SendCtrlV()
    {
        // Sends all four events in one SendInput call.
        SendKeys(Key(VK_CONTROL, false), Key(VK_V, false), Key(VK_V, true), Key(VK_CONTROL, true));
    }

    private static int[] ModifierKeys => [VK_CONTROL, VK_MENU, VK_SHIFT, VK_LWIN, VK_RWIN];

    private static async Task WaitForModifiersReleasedAsync()
    {
        // Polls up to 150 times at 20 ms, about 3 seconds; bit 0x8000 of GetAsyncKeyState means
        // the key is down now.
        for (var i = 0; i < 150; i++)
        {
            if (!ModifierKeys.Any(vk => (GetAsyncKeyState(vk) & 0x8000) != 0))
            {
                return;
            }
            await Task.Delay(20);
        }
        // 押しっぱなしなら待っても同じなので、入力は止めない
        Log.Warn("修飾キーが押されたままですが、入力を続けます");
    }

    /// <summary>貼り付ける。クリップボードを退避し、ほかでコピーされていなければ戻す</summary>
    private async Task<string?> PasteAsync(string text)
    {
        // Captured before writing; if nothing could be saved, RestoreIfUnchanged reports that and
        // leaves our text on the clipboard.
        var original = ClipboardNative.Capture(clipboardOwner);
        if (!ClipboardNative.SetText(clipboardOwner, text, false))
        {
            Log.Warn("クリップボードに書けなかったので、1文字ずつ入力します");
            return null;
        }
        var ourSequence = ClipboardNative.SequenceNumber;
        SendCtrlV();
        // 貼り付けが自分のデータを読み終えるまで置いておく
        await Task.Delay(500);
        // The label is never null, so only a failed write sends InsertAsync to typing.
        return RestoreIfUnchanged(original, ourSequence);
    }

    /// <summary>1 文字ずつ入力する。IME に横取りされないよう一時的にオフにする。オフにできたかを返す</summary>
    private static async Task<bool> TypeAsync(string text)
    {
        // null means the IME could not be turned off; typing continues anyway and the extra 100 ms
        // wait is skipped.
        var ime = ImeSuspension.TryBegin();
        try
        {
            await SendTextAsync(text);
            // 最後の文字が画面に出きるまで待つ
            if (ime != null)
            {
                await Task.Delay(100);
            }
            return ime != null;
        }
        finally
        {
            ime?.Dispose();
        }
    }

    private static async Task SendTextAsync(string text)
    {
        var batch = new List<INPUT>();
        // "\r\n" becomes one Enter, a lone '\r' is dropped and each '\n' sends Enter down and up.
        var normalized = text.Replace("\r\n", "\n");
        foreach (var ch in normalized)
        {
            if (ch == '\r')
            {
                continue;
            }
            if (ch == '\n')
            {
                batch.Add(Key(VK_RETURN, false));
                batch.Add(Key(VK_RETURN, true));
            }
            else
            {
                batch.Add(Unicode(ch, false));
                batch.Add(Unicode(ch, true));
            }
            // 長い文章でもアプリ側の入力に追いつけるよう、小分けに送る
            if (batch.Count >= 100)
            {
                SendKeys(batch.ToArray());
                batch.Clear();
                await Task.Delay(10);
            }
        }
        if (batch.Count > 0)
        {
            SendKeys(batch.ToArray());
        }
    }

    /// <summary>入力が途中でブロックされたらエラーを記録する</summary>
    private static void SendKeys(params INPUT[] inputs)
    {
        // SendInput returns how many events it inserted; a shortfall is only logged with the last
        // Win32 error, not retried.
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        if (sent != inputs.Length)
        {
            Log.Warn($"キー入力を送れませんでした（{sent}/{inputs.Length}、エラー {Marshal.GetLastWin32Error()}）");
        }
    }

    /// <summary>
    /// The scan code comes from MapVirtualKey type 0 (virtual key to scan code), and the extended
    /// flag marks keys such as arrows and Home that share scan codes with numpad keys.
    /// </summary>
    private static INPUT Key(int virtualKey, bool up)
    {
        return new INPUT
        {
            type = INPUT_KEYBOARD,
            U = new InputUnion
            {
                ki = new KEYBDINPUT
                {
                    wVk = (ushort)virtualKey,
                    wScan = (ushort)MapVirtualKey((uint)virtualKey, 0),
                    dwFlags = (up ? KEYEVENTF_KEYUP : 0u) | (IsExtendedKey(virtualKey) ? KEYEVENTF_EXTENDEDKEY : 0u),
                },
            },
        };
    }

    private static bool IsExtendedKey(int virtualKey) => virtualKey switch
    {
        VK_PRIOR or VK_NEXT or VK_END or VK_HOME
        or VK_LEFT or VK_UP or VK_RIGHT or VK_DOWN
        or VK_INSERT or VK_DELETE
        or VK_LWIN or VK_RWIN or VK_APPS
        or VK_NUMLOCK or VK_DIVIDE => true,
        _ => false,
    };

    /// <summary>
    /// With KEYEVENTF_UNICODE and no virtual key, wScan carries the UTF-16 code unit, so the
    /// character does not depend on the keyboard layout; a character outside the BMP goes out as
    /// two surrogate units because the loop walks chars.
    /// </summary>
    private static INPUT Unicode(char ch, bool up)
    {
        return new INPUT
        {
            type = INPUT_KEYBOARD,
            U = new InputUnion
            {
                ki = new KEYBDINPUT
                {
                    wScan = ch,
                    dwFlags = KEYEVENTF_UNICODE | (up ? KEYEVENTF_KEYUP : 0u),
                },
            },
        };
    }
}
