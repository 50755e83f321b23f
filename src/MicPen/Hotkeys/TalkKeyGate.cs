/*
 * A state machine that decides, for each key or click, whether the talk key's press is swallowed,
 * passed or replayed. It tracks one held press and whether another input has already been combined
 * with it. KeyboardWatcher calls OnKey and OnClick from its hook thread, and on Replay it reads
 * HeldVk, HeldScan and HeldExtended to rebuild the swallowed press. There is no locking.
 */
using static MicPen.Interop.NativeMethods;

namespace MicPen.Hotkeys;

/// <summary>話すキーの押し下げを抑え、他のキーやクリックと一緒に押されたら抑えた押し下げを送り直すかを決める状態機械。</summary>
/// <remarks>
/// <para><see cref="AnyShift"/>・<see cref="AnyCtrl"/>・<see cref="AnyAlt"/> を話すキーにしたなら、左右どちらのキーでも話せる。
/// 押したキーの仮想キーコード・スキャンコード・拡張キーフラグを覚え、送り直すときはそのキーで送る。</para>
/// <para>話すキーが修飾キーの場合、押している間に他のキーやクリックが来たら、それ以降の話すキーは抑えずに通す。</para>
/// </remarks>
public sealed class TalkKeyGate
{
    /// <summary>左右どちらの Shift・Ctrl・Alt でも良いキー指定。</summary>
    public const int AnyShift = 0x10;
    /// <summary>
    /// 0x10, 0x11 and 0x12 are the Win32 generic VK_SHIFT, VK_CONTROL and VK_MENU codes.
    /// </summary>
    public const int AnyCtrl = 0x11;
    public const int AnyAlt = 0x12;

    /// <summary>
    /// These are the Win32 codes for the left and right Shift, Ctrl and Alt keys.
    /// </summary>
    private const int VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1, VK_LCTRL = 0xA2, VK_RCTRL = 0xA3, VK_LALT = 0xA4, VK_RALT = 0xA5;
    /// <summary>
    /// held is true between a matching press and its release. combined is true once a replay has
    /// happened during that hold.
    /// </summary>
    private bool held;
    private bool combined;

    /// <summary>話すキー。0 なら見張らない。<see cref="AnyShift"/> などは左右どちらの修飾キーでも良い指定。</summary>
    public int TalkKey { get; set; }
    /// <summary>押し下げ中の話すキーの仮想キーコード・スキャンコード・拡張キーフラグ。送り直すために使う。</summary>
    public int HeldVk { get; private set; }
    public int HeldScan { get; private set; }
    public bool HeldExtended { get; private set; }

    /// <summary>Shift・Ctrl・Alt（左右・汎用どれか）かどうか。</summary>
    public static bool IsModifier(int vk) => vk is AnyShift or VK_LSHIFT or VK_RSHIFT or AnyCtrl or VK_LCTRL or VK_RCTRL or AnyAlt or VK_LALT or VK_RALT;

    /// <summary>このキーが話すキーに当たるか。</summary>
    public bool Matches(int vk) => TalkKey switch
    {
        0 => false,
        AnyCtrl => vk is AnyCtrl or VK_LCTRL or VK_RCTRL,
        AnyShift => vk is AnyShift or VK_LSHIFT or VK_RSHIFT,
        AnyAlt => vk is AnyAlt or VK_LALT or VK_RALT,
        _ => vk == TalkKey,
    };

    /// <summary>
    /// キーを押した・離した出来事に、どう振る舞うかを返し、状態を更新します。
    /// </summary>
    public (TalkKeyAction Action, TalkKeyEvent Happened) OnKey(int vk, int scan, bool extended, bool down)
    {
        if (Matches(vk))
        {
            if (down)
            {
                // 押したままの繰り返しは、他のキーと一緒に押した後なら通し、それ以外は抑える
                if (held) return new(combined ? TalkKeyAction.Pass : TalkKeyAction.Swallow, TalkKeyEvent.None);
                held = true;
                combined = false;
                HeldVk = vk;
                HeldScan = scan;
                HeldExtended = extended;
                return new(TalkKeyAction.Swallow, TalkKeyEvent.Down);
            }
            // A release with no recorded press, for example one whose key went down before TalkKey
            // was set, passes unchanged.
            if (!held) return new(TalkKeyAction.Pass, TalkKeyEvent.None);
            held = false;
            // If the press was never replayed, the release is swallowed too, so other programs see
            // neither the press nor the release. Example: with Ctrl as the talk key, pressing C
            // replays Ctrl-down then C-down, and the Ctrl release then passes, so the program sees
            // Ctrl+C.
            return new(combined ? TalkKeyAction.Pass : TalkKeyAction.Swallow, TalkKeyEvent.Up);
        }
        // Releases of other keys always pass, while their presses may start a combination.
        return down ? Combine() : new(TalkKeyAction.Pass, TalkKeyEvent.None); // 話すキー以外は基本通す
    }

    /// <summary>話している最中にクリックされたか。</summary>
    public (TalkKeyAction Action, TalkKeyEvent Happened) OnClick() => Combine();

    private (TalkKeyAction Action, TalkKeyEvent Happened) Combine()
    {
        // Only the first combination in each hold replays, and only for modifier talk keys. If F8
        // is the talk key, other keys pass while F8 is held, and F8's press stays swallowed.
        if (!held || combined || !IsModifier(TalkKey)) return new(TalkKeyAction.Pass, TalkKeyEvent.None);
        combined = true;
        return new(TalkKeyAction.Replay, TalkKeyEvent.Combined);
    }
}
