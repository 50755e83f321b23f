/*
 * Turns 16 kHz recordings into unit-length speaker embeddings with sherpa-onnx and scores them
 * against a stored Voiceprint. ExtractSpeech keeps only voiced audio, or returns null under half a
 * second. EmbedSpeech levels the volume to TargetRms before Embed. Score then compares the result
 * with the anchor and accumulated embeddings. Only the extractor is instance state, and Dispose
 * releases it; the VAD helpers and the scoring are static.
 */
using System.Linq;
using MicPen.Core;
using SherpaOnnx;

namespace MicPen.Audio;

/// <summary>
/// 声紋の照合。sherpa-onnx の SpeakerEmbeddingExtractor を使っている。
/// 登録済みの声紋と自分との類似度を測るので閾値で判定できる。
/// 照合には <see cref="ExtractSpeech(ReadOnlySpan{short}, string, out float)"/> で
/// 音声だけに絞った後のサンプルを使う。
/// </summary>
public sealed class SpeakerVerifier : IDisposable
{
    private readonly SpeakerEmbeddingExtractor extractor;
    /// <summary>
    /// <see cref="NormalizeLevel"/> で揃える音声の RMS の目標値。
    /// 値を変えると、登録済みの声紋と尺度がずれる。
    /// </summary>
    private const float TargetRms = 0.05f;

    /// <summary>声紋の指紋。符号化の設定が変わったら組替え前の声紋を捨てる印にする。</summary>
    public const string Method = "speech-only-v2";
    /// <summary>登録・照合の対象にする最短の発話。</summary>
    public const double MinSpeechSeconds = 0.5;
    /// <summary>蓄積した声紋のうち、平均に使う上位の件数。</summary>
    public const int TopCount = 5;

    public SpeakerVerifier(string modelPath)
    {
        var cfg = new SpeakerEmbeddingExtractorConfig { Model = modelPath, NumThreads = 2 };
        extractor = new SpeakerEmbeddingExtractor(cfg);
    }

    public int Dimension => extractor.Dim;

    /// <summary>
    /// サンプルから声紋を作る。結果は長さ 1 に正規化して返す。
    /// </summary>
    public float[] Embed(ReadOnlySpan<short> samples)
    {
        // sherpa-onnx には -1〜1 の float で渡す
        var audio = new float[samples.Length];
        // Dividing by 32768 maps short.MinValue to exactly -1 and short.MaxValue to just under 1.
        for (int i = 0; i < samples.Length; i++) audio[i] = samples[i] / 32768f;

        using var stream = extractor.CreateStream();
        stream.AcceptWaveform(16000, audio);
        stream.InputFinished();
        // Unit length puts new embeddings on the same scale as Average's output.
        return Normalize(extractor.Compute(stream));
    }

    /// <summary>
    /// 発声区間だけを残す。sherpa-onnx の VAD を使う。
    /// RMS と違って、声でない物音を人の声と間違えない。
    /// 残った音声が <see cref="MinSpeechSeconds"/> より短ければ null を返す。
    /// </summary>
    public static short[]? ExtractSpeech(ReadOnlySpan<short> samples, string voiceModelPath, out float speechRms)
    {
        using var vad = new VoiceActivity(voiceModelPath);
        return ExtractSpeech(samples, vad, out speechRms);
    }

    /// <summary>
    /// <see cref="ExtractSpeech(ReadOnlySpan{short}, string, out float)"/> の、
    /// 呼び出し側が持っている <see cref="VoiceActivity"/> を使う版。
    /// <para>
    /// 録音中の照合はサンプルが来るたびに人の声だけを抜く。そのたびに VAD を
    /// 組み立て直さずに済むよう、呼び出し側で1つ持ち回って使う。
    /// </para>
    /// </summary>
    public static short[]? ExtractSpeech(ReadOnlySpan<short> samples, VoiceActivity vad, out float speechRms)
    {
        // Called before each clip because the same VoiceActivity may be passed in for many clips.
        vad.Reset();

        // 50ms (800 サンプル) ずつ VAD に渡す。
        // 前後の切片が声なら、その切片も残して区間の継ぎ目を取りこぼさない。
        const int chunk = 800;
        var pieces = new List<short[]>();
        // The last piece may be short: 2000 samples split into 800, 800 and 400.
        for (int i = 0; i < samples.Length; i += chunk)
            pieces.Add(samples.Slice(i, Math.Min(chunk, samples.Length - i)).ToArray());

        var flags = pieces.Select(p => vad.Process(p)).ToArray();

        // A piece is kept if it or either neighbour was voiced. Flags F,T,F,F,F keep pieces 0 to 2
        // and drop pieces 3 and 4.
        var speech = pieces
            .Where((_, i) => flags[i] || (i > 0 && flags[i - 1]) || (i + 1 < flags.Length && flags[i + 1]))
            .SelectMany(p => p)
            .ToArray();

        // speechRms is set even when null is returned. The 0.5 s minimum is 8000 samples.
        speechRms = AudioClip.Rms(speech);

        // 短い区間は声紋を安定して取れないし、人間も短い発声で判定しない
        return speech.Length < MinSpeechSeconds * 16000 ? null : speech;
    }

    /// <summary>
    /// 声の音量を <see cref="TargetRms"/> に揃える。登録時と照合時で基準を
    /// 揃えるため。
    /// <para>
    /// ゲインは 50 倍までなので、静かすぎる音声は目標に届かない。
    /// </para>
    /// </summary>
    public static short[] NormalizeLevel(short[] speech)
    {
        float rms = AudioClip.Rms(speech);
        if (rms < 0.0001f) return speech;  // 無音に近いものは増幅しない
        // An RMS of 0.01 gives a gain of 5. An RMS of 0.0005 would need 100, is capped at 50, and
        // reaches only 0.025.
        float gain = Math.Min(TargetRms / rms, 50f);
        // Clamping stops amplified peaks from wrapping past the short range.
        return speech.Select(s => (short)Math.Clamp(s * gain, short.MinValue, short.MaxValue)).ToArray();
    }

    public float[] EmbedSpeech(short[] speech) => Embed(NormalizeLevel(speech));

    /// <summary>
    /// 登録済みの声紋とのコサイン類似度を測り、一致度として返す。
    /// <para>
    /// 登録時の声紋とは最大値を取り、蓄積が <see cref="TopCount"/> 件以上あれば
    /// 蓄積のうち近い上位の平均とも比べて大きいほうを返す。
    /// </para>
    /// </summary>
    public static float Score(Voiceprint voiceprint, float[] embedding)
    {
        var samples = voiceprint.Samples ?? [];
        // The first anchors entries of Samples count as enrollment embeddings and the rest as
        // accumulated ones.
        int anchors = Math.Clamp(voiceprint.AnchorCount, 0, samples.Length);
        float best = Similarity(voiceprint.Embedding, embedding);
        int extras = samples.Length - anchors;
        // With fewer than TopCount extras, every sample competes for the maximum. After that, only
        // the anchors do, and the extras count only through the top average.
        for (int i = 0; i < samples.Length; i++)
        {
            // 蓄積が溜まるまでは全件と、溜まった後は登録時の声紋とだけ比べて最大値を取る
            if (i < anchors || extras < TopCount)
                best = Math.Max(best, Similarity(samples[i], embedding));
        }
        if (extras < TopCount) return best;

        // 近さの上位だけを平均して比較する。
        // 無差別に平均すると、低い類似度の声紋が答えを支配してしまう。
        float top = samples
            .Select(s => Similarity(s, embedding))
            .OrderByDescending(x => x)
            .Take(TopCount)
            .Average();
        // The top average is taken over all samples, anchors included. Similarities 0.9, 0.8, 0.7,
        // 0.6, 0.5, 0.2 average to 0.7, and the larger of that and best wins.
        return Math.Max(best, top);
    }

    /// <summary>コサイン類似度。長さが違うか空なら 0。</summary>
    public static float Similarity(float[] a, float[] b)
    {
        // Mismatched lengths score 0 instead of reading past the shorter array.
        if (a.Length != b.Length || a.Length == 0) return 0;
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }
        return na == 0 || nb == 0 ? 0 : (float)(dot / Math.Sqrt(na * nb));
    }

    /// <summary>
    /// 声紋の平均をとり、長さ 1 に正規化して返す。
    /// </summary>
    public static float[] Average(IReadOnlyList<float[]> embeddings)
    {
        // The list must be non-empty, and every entry must be at least as long as the first.
        var sum = new float[embeddings[0].Length];
        foreach (var e in embeddings)
            for (int i = 0; i < sum.Length; i++) sum[i] += e[i];
        return Normalize(sum);
    }

    private static float[] Normalize(float[] v)
    {
        double norm = 0;
        foreach (var x in v) norm += x * x;
        norm = Math.Sqrt(norm);
        // A zero vector comes back unchanged instead of being divided by zero.
        return norm == 0 ? v : v.Select(x => (float)(x / norm)).ToArray();
    }

    public void Dispose() => extractor.Dispose();
}
