/*
 * Decides when push-to-talk should stop by counting elapsed and quiet samples at 16 kHz from the
 * buffers passed to Process. The injected SpeechDetector tells speech buffers from the rest. Once
 * a reason is set, it never changes.
 */
namespace MicPen.Audio;

/// <summary>
/// 押して話すのを、ひとりでに止める時を決める。話し終わって黙った時、
/// 話し始めないまま待ちが過ぎた時、マイクから音がまったく届かない時の 3 通り。
/// </summary>
public sealed class AutoStopDetector(SpeechDetector detector)
{
    /// <summary>開いてから、この長さのあいだ音がまったく届かなければ止める。</summary>
    private const int NoSoundTimeoutMs = 3000;

    /// <summary>これより小さい音は、音が届いていないとみなす (RMS 0〜1)。</summary>
    private const float SoundRms = 0.0001f;

    /// <summary>
    /// samples counts everything processed so far; quietSamples counts the samples since the last
    /// buffer the detector judged as speech.
    /// </summary>
    private long samples;
    private long quietSamples;

    /// <summary>話したあと、黙ってからこの長さで止める。int.MaxValue なら止めない。</summary>
    public int StopAfterSilenceMs { get; set; } = StandbyListener.DefaultStopAfterSilenceMs;

    /// <summary>開いてからこの長さ話し始めなければ止める。int.MaxValue なら止めない。</summary>
    public int NoSpeechTimeoutMs { get; set; } = 5000;

    public AutoStopReason Reason { get; private set; }

    /// <summary>開いてから、はじめて音が届くまでの長さ。まだ届いていなければ null。</summary>
    public long? FirstSoundMs { get; private set; }

    public long ElapsedMs => samples * 1000 / 16000;

    public bool Spoke { get; private set; }

    /// <summary>サンプル列を 1 本渡す。止めるときは true (その後も true を返し続ける)。</summary>
    public bool Process(ReadOnlySpan<short> buffer)
    {
        if (Reason != AutoStopReason.None) return true;
        // This is measured before the buffer is counted, so it is the start time of the first
        // loud-enough buffer; the very first buffer gives 0.
        if (FirstSoundMs is null && AudioClip.Rms(buffer) >= SoundRms) FirstSoundMs = ElapsedMs;
        samples += buffer.Length;
        if (detector(buffer))
        {
            Spoke = true;
            quietSamples = 0;
        }
        else quietSamples += buffer.Length;

        // 比べるのは long の ms どうし。int.MaxValue でもあふれない。
        if (FirstSoundMs is null && ElapsedMs >= NoSoundTimeoutMs) Reason = AutoStopReason.NoSound;
        else if (Spoke && quietSamples * 1000 / 16000 >= StopAfterSilenceMs) Reason = AutoStopReason.Silence;
        else if (!Spoke && ElapsedMs >= NoSpeechTimeoutMs) Reason = AutoStopReason.NoSpeech;
        return Reason != AutoStopReason.None;
    }
}
