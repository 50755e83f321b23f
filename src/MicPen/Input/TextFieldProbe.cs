/*
 * Judges whether the window that will receive dictated text has a focused part that can take
 * typing, and never blocks insertion when it cannot tell. Check picks the target window and runs
 * Inspect on a worker task limited to BudgetMs. It caches the result per window for CacheMs.
 * Inspect asks the target's GUI thread for its focus and caret, then asks UI Automation for the
 * focused control's type and patterns. ShouldNotice limits a notice to once per NoticeIntervalMs,
 * and both public methods hold the same lock, so cache and notice state change for one caller at a
 * time.
 */
using System.Runtime.InteropServices;
using System.Windows.Automation;
using MicPen.Interop;

namespace MicPen.Input;

/// <summary>
/// 入力先の部品の見立て。
/// 入れられる / 入れられない / わからない（わからないときは止めない）
/// </summary>
internal readonly record struct TextFieldLook(bool? CanType, string Reason);

/// <summary>
/// 入力先が文字を入れられそうか。確かめられなくても、文字を入れるのは止めない。
/// </summary>
internal sealed class TextFieldProbe
{
    internal const string MissingMessage = "文字を入れる場所がありません。入力したい場所をクリックしてから話してください。";
    internal const string MissingTooltip = "文字を入れる場所がありません。入力したい場所をクリックしてください。";

    /// <summary>
    /// The public constructor binds these to Win32, the tracker, Inspect and
    /// Environment.TickCount64; the internal one takes any delegates, so window lookup, inspection
    /// and time can be replaced.
    /// </summary>
    private readonly Func<nint> foregroundWindow;
    private readonly Func<nint> lastExternalWindow;
    private readonly Func<nint, bool> isInputTarget;
    private readonly Func<nint, TextFieldLook> inspect;
    private readonly Func<long> clock;
    private readonly Lock gate = new();
    /// <summary>
    /// Last Check result, reused only for cachedWindow while now - cachedTick &lt; CacheMs;
    /// hasCache keeps the zeroed fields from matching on the first call.
    /// </summary>
    private nint cachedWindow;
    private TextFieldCheck cached;
    private long cachedTick;
    private bool hasCache;
    /// <summary>
    /// Time of the last ShouldNotice that returned true; noticed stays false until the first one.
    /// </summary>
    private long noticeTick;
    private bool noticed;

    /// <summary>
    /// All three are milliseconds measured with clock and can be set only when the object is
    /// created.
    /// </summary>
    public int BudgetMs { get; init; } = 150;
    public int CacheMs { get; init; } = 1000;
    public int NoticeIntervalMs { get; init; } = 30000;

    public TextFieldProbe(ForegroundTracker tracker)
        : this(
            NativeMethods.GetForegroundWindow,
            () => tracker.LastExternalWindow,
            ForegroundTracker.IsInputTarget,
            Inspect,
            () => Environment.TickCount64)
    {
    }

    internal TextFieldProbe(
        Func<nint> foregroundWindow,
        Func<nint> lastExternalWindow,
        Func<nint, bool> isInputTarget,
        Func<nint, TextFieldLook> inspect,
        Func<long> clock)
    {
        this.foregroundWindow = foregroundWindow;
        this.lastExternalWindow = lastExternalWindow;
        this.isInputTarget = isInputTarget;
        this.inspect = inspect;
        this.clock = clock;
    }

    /// <summary>
    /// fresh bypasses the cache. With CacheMs 1000, a second call on the same window 400 ms later
    /// returns the stored result, while a call after 1000 ms or on another window inspects again. A
    /// null CanType becomes true, so an unknown verdict lets typing proceed.
    /// </summary>
    public TextFieldCheck Check(bool fresh = false)
    {
        using var hold = gate.EnterScope();
        var window = Target();
        var now = clock();
        if (!fresh && hasCache && window == cachedWindow && now - cachedTick < CacheMs)
        {
            return cached;
        }

        var look = LookWithinBudget(window);
        var elapsed = clock() - now;
        cached = new TextFieldCheck(
            look.CanType ?? true,
            look.Reason,
            ForegroundTracker.GetProcessName(window) ?? "不明",
            elapsed);
        cachedWindow = window;
        // The timestamp is taken after inspection, so a slow look of up to BudgetMs does not
        // shorten the cache lifetime.
        cachedTick = clock();
        hasCache = true;
        return cached;
    }

    public bool ShouldNotice()
    {
        using var hold = gate.EnterScope();
        var now = clock();
        // With the 30000 ms default, calls at 0 and 31000 return true and a call at 10000 returns
        // false.
        if (noticed && now - noticeTick < NoticeIntervalMs)
        {
            return false;
        }
        noticed = true;
        noticeTick = now;
        return true;
    }

    private nint Target()
    {
        var foreground = foregroundWindow();
        // Falls back to the last external window whenever the foreground window is not an input
        // target.
        return isInputTarget(foreground) ? foreground : lastExternalWindow();
    }

    private TextFieldLook LookWithinBudget(nint window)
    {
        try
        {
            // On timeout the task is not cancelled; it keeps running but its result is dropped,
            // and the null CanType lets insertion go ahead.
            var task = Task.Run(() => inspect(window));
            return task.Wait(BudgetMs)
                ? task.Result
                : new TextFieldLook(null, "調べるのに時間がかかったので通します");
        }
        catch (Exception ex)
        {
            return new TextFieldLook(null, "調べられなかったので通します（" + Inner(ex).Message + "）");
        }
    }

    /// <summary>
    /// Wait and Result wrap failures in AggregateException; unwrapping puts the real failure's
    /// message into the reason.
    /// </summary>
    private static Exception Inner(Exception ex) =>
        ex is AggregateException aggregate ? aggregate.GetBaseException() : ex;

    /// <summary>フォーカスは入力先のスレッドに問い合わせ、部品は UI Automation で聞く</summary>
    internal static TextFieldLook Inspect(nint window)
    {
        // A zero or destroyed handle gives an unknown verdict rather than a refusal.
        if (window == nint.Zero || !NativeMethods.IsWindow(window))
        {
            return new TextFieldLook(null, "入力先のウィンドウがわかりません");
        }
        var thread = NativeMethods.GetWindowThreadProcessId(window, nint.Zero);
        var info = new NativeMethods.GUITHREADINFO { cbSize = Marshal.SizeOf<NativeMethods.GUITHREADINFO>() };
        var gotInfo = NativeMethods.GetGUIThreadInfo(thread, ref info);
        // Uses the top window when GetGUIThreadInfo fails or reports no focused window.
        var focus = gotInfo && info.hwndFocus != nint.Zero ? info.hwndFocus : window;
        // Chooses the UI Automation lookup: the system-wide focused element matches the target
        // only when the target is in front; otherwise the thread's focus window is read by handle.
        var isForeground = NativeMethods.GetForegroundWindow() == window;

        var look = InspectAutomation(window, focus, isForeground);
        if (look.CanType == true)
        {
            return look;
        }
        // 部品で入れられるとわからなければ、キャレットがあるかで決める
        if (gotInfo && info.hwndCaret != nint.Zero)
        {
            return new TextFieldLook(true, "キャレット（文字を入れる縦棒）あり");
        }
        // When the target is not in front, a refusal is turned into unknown so it does not block
        // typing.
        if (!isForeground && look.CanType == false)
        {
            return new TextFieldLook(null, "MicPen の画面が前面で、入力先の部品まではわからないので通します（" + look.Reason + "）");
        }
        return look;
    }

    private static TextFieldLook InspectAutomation(nint window, nint focus, bool isForeground)
    {
        AutomationElement? element;
        try
        {
            element = isForeground ? AutomationElement.FocusedElement : AutomationElement.FromHandle(focus);
        }
        catch (Exception ex)
        {
            return new TextFieldLook(null, "入力先の部品を調べられませんでした（" + ex.GetType().Name + "）");
        }
        if (element == null)
        {
            return new TextFieldLook(null, "入力先の部品がわかりません");
        }
        try
        {
            // Order matters: read-only wins first, so a read-only Edit is refused; then Edit or
            // Document types, then the NotTextControls list, then a writable ValuePattern, then
            // TextPattern. A Button with a writable ValuePattern is therefore still refused.
            var type = element.Current.ControlType;
            var readOnly = IsReadOnly(element);
            if (readOnly == true)
            {
                return new TextFieldLook(false, "読み取り専用の部品です（" + Name(type) + "）");
            }
            if (type == ControlType.Edit || type == ControlType.Document)
            {
                return new TextFieldLook(true, "文字を入れられる部品です（" + Name(type) + "）");
            }
            if (Array.IndexOf(NotTextControls, type) >= 0)
            {
                return new TextFieldLook(false, "選んだり押したりする部品です（" + Name(type) + "）");
            }
            if (readOnly == false)
            {
                return new TextFieldLook(true, "書き込める部品です（" + Name(type) + "・ValuePattern）");
            }
            if ((bool)element.GetCurrentPropertyValue(AutomationElement.IsTextPatternAvailableProperty))
            {
                return new TextFieldLook(true, "文字を扱える部品です（" + Name(type) + "・TextPattern）");
            }
            return new TextFieldLook(false, "文字を入れられる部品ではありません（" + Name(type) + "）");
        }
        catch (Exception ex)
        {
            return new TextFieldLook(null, "入力先の部品を調べられませんでした（" + ex.GetType().Name + "）");
        }
    }

    /// <summary>
    /// Returns null when the element has no ValuePattern, which differs from false, meaning a
    /// writable value.
    /// </summary>
    private static bool? IsReadOnly(AutomationElement element)
    {
        if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) && pattern is ValuePattern value)
        {
            return value.Current.IsReadOnly;
        }
        return null;
    }

    private static string Name(ControlType? type) => type?.ProgrammaticName ?? "種類不明";

    /// <summary>選ぶ・押す部品。文字欄としては扱わない</summary>
    private static readonly ControlType[] NotTextControls =
    [
        ControlType.ListItem,
        ControlType.TreeItem,
        ControlType.DataItem,
        ControlType.Button,
        ControlType.CheckBox,
        ControlType.RadioButton,
        ControlType.MenuItem,
        ControlType.TabItem,
        ControlType.Hyperlink,
        ControlType.List,
        ControlType.Tree,
        ControlType.Menu,
        ControlType.MenuBar,
        ControlType.ToolBar,
        ControlType.ScrollBar,
        ControlType.Slider,
        ControlType.ProgressBar,
        ControlType.Image,
        ControlType.Window,
        ControlType.TitleBar,
    ];
}
