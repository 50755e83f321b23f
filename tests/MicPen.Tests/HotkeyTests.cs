/*
 * Tests two keyboard state machines by feeding synthetic events directly, with explicit tick times
 * and key codes and no system hook. TripleCtrlDetector must report an emergency stop only on the
 * release that ends three quick, clean Ctrl taps. TalkKeyGate decides per event whether a talk key
 * is swallowed, passed or replayed, and which talk event results.
 */
using MicPen.Hotkeys;
using Xunit;

namespace MicPen.Tests;

public class TripleCtrlDetectorTests
{
    /// <summary>
    /// Only whether a key is Ctrl matters to the detector; C represents any other key.
    /// </summary>
    private const int Ctrl = 0, C = 1;

    /// <summary>キーの出来事を順に渡し、緊急停止になった回数を返す。(キー, 押したか, 時刻)</summary>
    private static int Feed(params (int Key, bool Down, long Tick)[] events)
    {
        var detector = new TripleCtrlDetector();
        return events.Count(e => detector.OnKey(e.Key == Ctrl, e.Down, e.Tick));
    }

    [Fact]
    public void ThreeQuickTapsStop()
    {
        var detector = new TripleCtrlDetector();
        var fired = new List<bool>();
        foreach (var start in new long[] { 1000, 1200, 1400 })
        {
            // Each tap is held 80 ticks and taps start 200 apart; only the sixth event, the third
            // release, fires.
            fired.Add(detector.OnKey(true, true, start));
            fired.Add(detector.OnKey(true, false, start + 80));
        }
        Assert.Equal([false, false, false, false, false, true], fired);
    }

    /// <summary>
    /// Each sequence breaks one condition: another key inside the first Ctrl press, a third press
    /// held 300 ticks with a repeat down, a 550-tick gap before the third tap, or a C press between
    /// the second and third taps.
    /// </summary>
    public static TheoryData<string, (int, bool, long)[]> NotTaps => new()
    {
        { "Ctrl+C", [(Ctrl, true, 0), (C, true, 20), (C, false, 40), (Ctrl, false, 60), (Ctrl, true, 200), (Ctrl, false, 250), (Ctrl, true, 400), (Ctrl, false, 450)] },
        { "長押し", [(Ctrl, true, 0), (Ctrl, false, 50), (Ctrl, true, 200), (Ctrl, false, 250), (Ctrl, true, 400), (Ctrl, true, 500), (Ctrl, false, 700)] },
        { "間が空いた", [(Ctrl, true, 0), (Ctrl, false, 50), (Ctrl, true, 200), (Ctrl, false, 250), (Ctrl, true, 800), (Ctrl, false, 850)] },
        { "間に別のキー", [(Ctrl, true, 0), (Ctrl, false, 50), (Ctrl, true, 200), (Ctrl, false, 250), (C, true, 300), (Ctrl, true, 400), (Ctrl, false, 450)] },
    };

    [Theory]
    [MemberData(nameof(NotTaps))]
    public void OtherPressesDoNotStop(string name, (int, bool, long)[] events)
    {
        Assert.True(Feed(events) == 0, name);
    }
}

public class TalkKeyGateTests
{
    /// <summary>
    /// Windows virtual-key codes. OnKey also takes the scan code, the extended-key flag and whether
    /// the key went down.
    /// </summary>
    private const int F8 = 0x77, A = 0x41, LShift = 0xA0, RCtrl = 0xA3;

    [Fact]
    public void LoneTalkKeyIsSwallowed()
    {
        var gate = new TalkKeyGate { TalkKey = F8 };
        Assert.Equal((TalkKeyAction.Swallow, TalkKeyEvent.Down), gate.OnKey(F8, 0x42, false, true));
        // A second down without an up is auto-repeat, so it is swallowed but not reported again.
        Assert.Equal((TalkKeyAction.Swallow, TalkKeyEvent.None), gate.OnKey(F8, 0x42, false, true)); // 押したままの繰り返し
        Assert.Equal((TalkKeyAction.Swallow, TalkKeyEvent.Up), gate.OnKey(F8, 0x42, false, false));
        Assert.Equal((TalkKeyAction.Pass, TalkKeyEvent.None), gate.OnKey(A, 0x1E, false, true));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ModifierTalkKeyIsReplayedWhenAnotherJoins(bool byClick)
    {
        // 左右どちらでも良い Ctrl を話すキーにして、右 Ctrl（拡張キー）を押す
        var gate = new TalkKeyGate { TalkKey = TalkKeyGate.AnyCtrl };
        Assert.Equal((TalkKeyAction.Swallow, TalkKeyEvent.Down), gate.OnKey(RCtrl, 0x1D, true, true));

        // A click or any other key while the modifier talk key is held means a shortcut is being
        // typed rather than a talk.
        var joined = byClick ? gate.OnClick() : gate.OnKey(A, 0x1E, false, true);

        Assert.Equal((TalkKeyAction.Replay, TalkKeyEvent.Combined), joined);
        // The gate keeps the held key's code, scan code and extended flag so the caller can resend
        // exactly that press.
        Assert.Equal((RCtrl, 0x1D, true), (gate.HeldVk, gate.HeldScan, gate.HeldExtended));
        // 送り直した後は、話すキーもほかのキーも通す
        Assert.Equal((TalkKeyAction.Pass, TalkKeyEvent.None), gate.OnKey(RCtrl, 0x1D, true, true));
        Assert.Equal((TalkKeyAction.Pass, TalkKeyEvent.None), gate.OnKey(A, 0x1E, false, true));
        // The release is passed through, matching the replayed down, yet still reported as Up.
        Assert.Equal((TalkKeyAction.Pass, TalkKeyEvent.Up), gate.OnKey(RCtrl, 0x1D, true, false));
    }

    [Fact]
    public void OtherKeysPassUnlessTheTalkKeyIsAHeldModifier()
    {
        // 修飾キーでない話すキーは、ほかのキーと一緒でも抑えたまま
        var plain = new TalkKeyGate { TalkKey = F8 };
        plain.OnKey(F8, 0x42, false, true);
        // The other key passes while F8 stays swallowed, and F8's release still counts as Up.
        Assert.Equal((TalkKeyAction.Pass, TalkKeyEvent.None), plain.OnKey(A, 0x1E, false, true));
        Assert.Equal((TalkKeyAction.Swallow, TalkKeyEvent.Up), plain.OnKey(F8, 0x42, false, false));

        // 押していない修飾キーの話すキーには、ほかのキーもクリックも関わらない。押す前に押されていた話すキーの押し上げは通す
        var shift = new TalkKeyGate { TalkKey = TalkKeyGate.AnyShift };
        Assert.Equal((TalkKeyAction.Pass, TalkKeyEvent.None), shift.OnClick());
        // A release of a Shift that was already down before the gate saw it passes and produces no
        // Up event.
        Assert.Equal((TalkKeyAction.Pass, TalkKeyEvent.None), shift.OnKey(LShift, 0x2A, false, false));
    }
}
