/*
 * Decides, one 16 kHz buffer at a time, where an utterance ends. A buffer is speech when its RMS
 * reaches a threshold derived from an adaptive noise floor. A boundary is reported once enough
 * speech has accumulated and enough quiet follows it. The floor and the three counters persist
 * between calls, so one instance must see one continuous stream in order. Speech buffers never
 * move the floor.
 */
namespace MicPen.Audio;

/// <summary>
/// 区切り検出。「話し始めたら、一定の静けさが続くかで切る」の1通りだけ。
/// 静けさのしきい値は一定ではなく、<see cref="NoiseFloor"/> という騒音の床に
/// ついて行く。騒音の床は入力機器や環境で大きく変わるので、一定のしきい値では
/// 静かなところが「話し声」に分類されて、切れ目を逃していた。
/// </summary>
public sealed class PauseDetector
{
    private readonly int pauseMs;
    private readonly int minSpeechMs;

    /// <summary>しきい値の下限。騒音の床がごく小さいときの逃げ道。</summary>
    private const double MinThreshold = 0.001;
    /// <summary>騒音の床より「この倍」まで大きければ、まだ静けさと見なす。</summary>
    private const double NoiseRatio = 1.8;

    private double noiseFloor = 0.0008;  // RMS 0〜1
    public double NoiseFloor => noiseFloor;

    private int speechSamples;   // 連続する話し声
    private int silentSamples;   // 話し声の後に続く静けさ
    private int quietSamples;     // 最後に話し声があってから経った時間 (床を上げる判断用)

    public PauseDetector(int silenceMs = 600, int minSpeechMs = 200)
    {
        pauseMs = silenceMs;
        this.minSpeechMs = minSpeechMs;
        // 16kHz、1ms = 16 サンプル
    }

    /// <summary>
    /// 最後に渡したサンプル列が話し声だったか。
    /// <see cref="Process"/> は「ここで切る」の判断だけを返すので、切らない間は
    /// 呼び出し側から状態が見えない。「今、話しているか」を境界検出とは独立に
    /// 使いたいときの出口。
    /// </summary>
    public bool LastBufferWasSpeech { get; private set; }

    /// <summary>
    /// サンプル列を1本渡す。「発話が区切れた」と判定したら true を返す。
    /// しきい値以上なら話し声。しきい値未満は静けさとして数え、騒音の床より
    /// 静かならすぐ床を下げ、床より大きければ話し声が途切れて 1 秒経ってから
    /// ゆっくり床を上げる。
    /// </summary>
    public bool Process(ReadOnlySpan<short> samples)
    {
        LastBufferWasSpeech = false;
        if (samples.IsEmpty) return false;

        float rms = AudioClip.Rms(samples);
        // With the default floor 0.0008 the threshold is 0.00144. At the lowest clamped floor,
        // 0.0002 times 1.8 is 0.00036, so MinThreshold applies. At the highest floor it is 0.036.
        double threshold = Math.Max(MinThreshold, noiseFloor * NoiseRatio);

        // 先に声か判定してから学習する。
        // 声を床の学習に使うと、床としきい値が持ち上がって声を殺してしまう。
        if (rms >= threshold)
        {
            LastBufferWasSpeech = true;
            speechSamples += samples.Length;
            silentSamples = 0;
            quietSamples = 0;
            return false;
        }
        quietSamples += samples.Length;
        if (rms < noiseFloor)
        {
            // 床より静かなら、すぐに床を下げる。
            noiseFloor = noiseFloor * 0.7 + rms * 0.3;
        }
        else if (quietSamples >= 16000)
        {
            // 床を上げるのは、話し声が途切れてから1秒経った区間だけにする。
            //
            // 話し声が途切れた直後の余韻で床を上げると、しきい値が床へ追随して
            // 声を殺してしまう。1 秒のあいだ声がなければ、残っているのは空調など
            // の定常音と見なせる。
            noiseFloor = noiseFloor * 0.98 + rms * 0.02;
        }
        noiseFloor = Math.Clamp(noiseFloor, 0.0002, 0.02);

        // Silence never resets speechSamples, so quiet that comes before 200 ms of total speech
        // (3200 samples by default) does not count toward a pause.
        if (speechSamples * 1000 < minSpeechMs * 16000) return false;

        silentSamples += samples.Length;
        // The default 600 ms means 9600 quiet samples. Both counters then restart for the next
        // utterance.
        if (silentSamples * 1000 < pauseMs * 16000) return false;

        speechSamples = 0;
        silentSamples = 0;
        return true;
    }
}
