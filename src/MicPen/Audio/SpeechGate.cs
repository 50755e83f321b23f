/*
 * Wraps a PauseDetector and adds a length cap. A pause boundary resets the segment count. When no
 * pause comes within maxSegmentMs (25 s or 400000 samples by default), the cut falls on the first
 * non-speech buffer past the limit, and the detector's own counters carry on.
 */
namespace MicPen.Audio;

/// <summary>
/// 発話の区切りを検出し、音声が来続ける間も一定の長さごとに区切る。
/// ひとつの極端に長い区間ができるのを防ぐための安全措置。
/// </summary>
public sealed class SpeechGate
{
    private readonly PauseDetector pauses;
    // 無音で区切れないまま続いたときに、強制的に区切る長さ。
    private int maxSegmentMs;

    public SpeechGate(int maxSegmentMs = 25000, int silenceMs = 600)
    {
        this.maxSegmentMs = maxSegmentMs;
        pauses = new PauseDetector(silenceMs, minSpeechMs: 200);
    }

    private int segmentSamples;

    /// <summary>
    /// 発話区間を切ったと判断したらtrueを返す。
    /// 無音による区切りがないまま最大長を超えたら、話し声でないところで切る。
    /// </summary>
    public bool Process(ReadOnlySpan<short> samples)
    {
        if (samples.IsEmpty) return false;

        bool boundary = pauses.Process(samples);
        // Counted before the checks, so the buffer that triggers a cut belongs to the segment that
        // ends.
        segmentSamples += samples.Length;

        if (boundary)
        {
            segmentSamples = 0;
            return true;
        }

        // 区間が続いている間も、最大長を超えたら話し声でないところで区切る。
        if (!pauses.LastBufferWasSpeech && segmentSamples * 1000L >= maxSegmentMs * 16000L)
        {
            segmentSamples = 0;
            return true;
        }
        return false;
    }
}
