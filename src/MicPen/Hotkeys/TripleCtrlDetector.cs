namespace MicPen.Hotkeys;

/// <summary>
/// 「Ctrl を一瞬押して離す」を 3 回続けたことを見分ける見張り。
/// </summary>
/// <remarks>
/// <para>Ctrl を押したまま他のキーを押した場合（Ctrl+C など）や、長く押した場合はタップに数えません。</para>
/// <para><strong>スレッド</strong>: <see cref="OnKey"/> は一つのスレッドから呼んでください。ロックはしません。</para>
/// </remarks>
public sealed class TripleCtrlDetector
{
    /// <summary>Ctrl を押していい時間の上限。これを超えたら「押しっぱなし」とみなす。</summary>
    public const int MaxHoldMs = 250;
    /// <summary>前のタップからこれ以上開いたら数え直す。</summary>
    public const int MaxGapMs = 500;
    /// <summary>緊急停止に要るタップの回数。</summary>
    public const int Taps = 3;

    private bool held;             // 押している
    private bool otherKeyWhileHeld;
    private long downTick;
    private long lastTapTick;
    private int count;

    /// <summary>
    /// キーの押し下げまたは押し上げを受け取ります。緊急停止のトリガーを満たしたら true。
    /// </summary>
    /// <param name="isCtrl">Ctrl（左右・汎用どれか）の押し下げ／押し上げ。</param>
    /// <param name="down">押された = true、離された = false。</param>
    /// <param name="tick">現在の経過時間（ミリ秒）。</param>
    public bool OnKey(bool isCtrl, bool down, long tick)
    {
        if (!isCtrl)
        {
            // Ctrl 以外が押されたら連続は切れる。Ctrl を押したままならその押し下げもタップに数えない
            if (down)
            {
                count = 0;
                if (held) otherKeyWhileHeld = true;
            }
            return false;
        }

        if (down)
        {
            // The detector keeps no state of its own about repeats beyond held, so every repeat
            // after the first down is ignored.
            if (held) return false; // オートリピート分（押したままの繰り返し）はタップに数えない
            held = true;
            otherKeyWhileHeld = false;
            downTick = tick;
            return false;
        }

        // 押し上げ
        if (!held) return false;
        held = false;
        // Down at 1000 and up at 1300 is 300 ms, which exceeds 250, so this is not a tap and the
        // count restarts.
        if (otherKeyWhileHeld || tick - downTick > MaxHoldMs)
        {
            count = 0;
            return false;
        }
        // The gap is measured between releases. Taps released at 1000, 1400 and 1950 leave 550 ms
        // before the third, so counting restarts at 1.
        if (count > 0 && tick - lastTapTick > MaxGapMs) count = 0;
        count++;
        lastTapTick = tick;
        if (count < Taps) return false;
        // The count is reset after firing, so a fourth tap starts a new run of three.
        count = 0;
        return true;
    }
}
