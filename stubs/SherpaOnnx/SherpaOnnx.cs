// org.k2fsa.sherpa.onnx パッケージの小さな代役（このパッケージはここでは配られていない）。
// MicPen の呼び出し側（src/MicPen/Audio/VoiceActivity.cs, SpeakerVerifier.cs）が使う型と
// メンバーだけを、同じ形で持つ。モデルファイルは読まない。話し声の判定は窓ごとの音の
// エネルギーを後について行く騒音の床と比べて、声紋は周波数帯ごとの平均の強さから、
// 受け取ったサンプルで実際に計算する。
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public struct SileroVadModelConfig
{
    public string Model;
    public float Threshold;
    public float MinSpeechDuration;
    public float MinSilenceDuration;
    public int WindowSize;
    public float MaxSpeechDuration;
}

public struct VadModelConfig
{
    public SileroVadModelConfig SileroVad;
    public int SampleRate;
    public int NumThreads;
}

/// <summary>
/// 窓（WindowSize サンプル）ごとのエネルギーを、騒音の床（直近の一番静かな窓）からの高さで
/// 話し声らしさ（0〜1）に直して閾値と比べる。床にとどまる定常の雑音は、どの大きさでも声と取らない。
/// 話し始めは MinSpeechDuration 続いてから、話し終わりは MinSilenceDuration 静かになってから決める。
/// 話し終わった区間は Pop まで溜めておく。
/// </summary>
public class VoiceActivityDetector : IDisposable
{
    // VoiceActivity は声の山を RMS 0.03 前後に揃えて渡す。その 1/3 (-40 dBFS) を 0.5 にする。
    // 騒音の床がそれより高いときは、床から MarginDb 上を 0.5 にする。
    private const double MidDb = -40;
    private const double MarginDb = 9;
    private const double SpreadDb = 3;
    // 騒音の床は、この長さのうちで一番静かな窓
    private const double FloorSeconds = 1.5;
    // Silero と同じく、話している間は閾値をこれだけ下げて見る。
    private const float Hysteresis = 0.15f;

    private readonly SileroVadModelConfig vad;
    private readonly int sampleRate;
    private readonly int bufferSamples;
    private readonly List<float> pending = new();
    private readonly List<float> current = new();
    private readonly Queue<float[]> segments = new();
    private readonly Queue<double> recentDb = new();
    private readonly int floorWindows;
    private int queuedSamples;
    private bool triggered;
    private int silenceFrom = -1;

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        vad = config.SileroVad;
        sampleRate = config.SampleRate;
        bufferSamples = (int)(bufferSizeInSeconds * config.SampleRate);
        floorWindows = (int)(FloorSeconds * config.SampleRate / vad.WindowSize);
    }

    public void AcceptWaveform(float[] samples)
    {
        pending.AddRange(samples);
        var window = vad.WindowSize;
        var used = 0;
        for (; used + window <= pending.Count; used += window)
            Step(CollectionsMarshal.AsSpan(pending).Slice(used, window));
        pending.RemoveRange(0, used);
    }

    private void Step(ReadOnlySpan<float> window)
    {
        double energy = 0;
        foreach (var x in window) energy += x * x;
        var db = 10 * Math.Log10(energy / window.Length + 1e-12);
        recentDb.Enqueue(db);
        if (recentDb.Count > floorWindows) recentDb.Dequeue();
        var mid = Math.Max(MidDb, recentDb.Min() + MarginDb);
        var probability = 1 / (1 + Math.Exp(-(db - mid) / SpreadDb));

        if (!triggered)
        {
            // 話し始めの候補は、閾値を下回ったら捨てる
            if (probability < vad.Threshold)
            {
                current.Clear();
                return;
            }
            current.AddRange(window);
            triggered = current.Count >= vad.MinSpeechDuration * sampleRate;
            return;
        }

        current.AddRange(window);
        if (probability >= vad.Threshold)
            silenceFrom = -1;
        else if (probability < vad.Threshold - Hysteresis)
        {
            if (silenceFrom < 0) silenceFrom = current.Count - window.Length;
            if (current.Count - silenceFrom >= vad.MinSilenceDuration * sampleRate)
            {
                Finish(silenceFrom);
                triggered = false;
                return;
            }
        }
        // 長すぎる発話はそこで区切り、続きは次の区間にする
        if (current.Count >= vad.MaxSpeechDuration * sampleRate) Finish(current.Count);
    }

    private void Finish(int length)
    {
        segments.Enqueue(current.GetRange(0, length).ToArray());
        queuedSamples += length;
        current.Clear();
        silenceFrom = -1;
        // 溜められるのはバッファの長さまで。あふれたら古い区間から捨てる
        while (queuedSamples > bufferSamples && segments.Count > 1) queuedSamples -= segments.Dequeue().Length;
    }

    public bool IsEmpty() => segments.Count == 0;

    public void Pop() => queuedSamples -= segments.Dequeue().Length;

    public bool IsSpeechDetected() => triggered;

    public void Reset()
    {
        pending.Clear();
        current.Clear();
        segments.Clear();
        recentDb.Clear();
        queuedSamples = 0;
        triggered = false;
        silenceFrom = -1;
    }

    /// <summary>
    /// Dispose here only clears the buffered state, whereas the library's Dispose releases its
    /// native detector.
    /// </summary>
    public void Dispose() => Reset();
}

public struct SpeakerEmbeddingExtractorConfig
{
    public string Model;
    public int NumThreads;
}

public class OnlineStream : IDisposable
{
    internal int SampleRate { get; private set; }
    internal List<float> Samples { get; } = new();
    internal bool Finished { get; private set; }

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        SampleRate = sampleRate;
        Samples.AddRange(samples);
    }

    public void InputFinished() => Finished = true;

    /// <summary>
    /// Dispose here only clears the collected samples, whereas the library's Dispose frees its
    /// native stream.
    /// </summary>
    public void Dispose() => Samples.Clear();
}

/// <summary>
/// 声紋は、64 ms の窓（倍音が分かれて見える長さ）を 10 ms ずつずらして mel 尺度の帯に分け、
/// 帯ごとの対数の強さを平均し、そのケプストラムを取ったもの。0 次（全体の大きさ）は捨て、
/// 誰の声でも似る大まかな形より細かな形（フォルマントと倍音）が効くよう次数で重みをつけ、
/// 長さ 1 に正規化する。
/// </summary>
public class SpeakerEmbeddingExtractor : IDisposable
{
    private const int Bands = 64;
    private const int Coefficients = Bands / 2;
    private readonly Dictionary<int, double[][]> filterBanks = new();

    public SpeakerEmbeddingExtractor(SpeakerEmbeddingExtractorConfig config)
    {
        // モデルは読まない。声紋は Compute の式で作る
    }

    /// <summary>
    /// Fixed at 32 in this stub, whereas the library reports the embedding size of the loaded
    /// model.
    /// </summary>
    public int Dim => Coefficients;

    public OnlineStream CreateStream() => new();

    public float[] Compute(OnlineStream stream)
    {
        var rate = stream.SampleRate;
        int frame = rate * 64 / 1000, hop = rate / 100, size = 1;
        while (size < frame) size *= 2;
        if (!filterBanks.TryGetValue(rate, out var bank)) filterBanks[rate] = bank = MelBank(rate, size);

        var samples = stream.Samples;
        var sum = new double[Bands];
        var frames = 0;
        // 入力が終わっていれば、最後の半端な窓も 0 で埋めて使う
        var last = samples.Count - frame + (stream.Finished ? hop - 1 : 0);
        var re = new double[size];
        var im = new double[size];
        for (var start = 0; start <= last; start += hop, frames++)
        {
            Array.Clear(re);
            Array.Clear(im);
            for (var i = 0; i < frame && start + i < samples.Count; i++)
            {
                var previous = start + i > 0 ? samples[start + i - 1] : 0;
                var window = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (frame - 1));
                re[i] = (samples[start + i] - 0.97 * previous) * window;
            }
            Fft(re, im);
            for (var b = 0; b < Bands; b++)
            {
                double energy = 0;
                for (var k = 0; k < bank[b].Length; k++) energy += bank[b][k] * (re[k] * re[k] + im[k] * im[k]);
                sum[b] += Math.Log(energy + 1e-10);
            }
        }

        var embedding = new float[Coefficients];
        if (frames == 0) return embedding;
        for (var n = 1; n <= Coefficients; n++)
        {
            double c = 0;
            for (var b = 0; b < Bands; b++) c += sum[b] / frames * Math.Cos(Math.PI * n * (b + 0.5) / Bands);
            embedding[n - 1] = (float)(c * n);
        }
        var norm = Math.Sqrt(embedding.Sum(x => (double)x * x));
        if (norm > 0)
            for (var n = 0; n < Coefficients; n++) embedding[n] = (float)(embedding[n] / norm);
        return embedding;
    }

    // 20 Hz からナイキスト周波数まで、mel 尺度で等間隔の三角の帯
    private static double[][] MelBank(int rate, int size)
    {
        static double Mel(double hz) => 1127 * Math.Log(1 + hz / 700);
        static double Hz(double mel) => 700 * (Math.Exp(mel / 1127) - 1);
        var low = Mel(20);
        var step = (Mel(rate / 2.0) - low) / (Bands + 1);
        var bank = new double[Bands][];
        for (var b = 0; b < Bands; b++)
        {
            double left = Hz(low + b * step), centre = Hz(low + (b + 1) * step), right = Hz(low + (b + 2) * step);
            bank[b] = new double[size / 2 + 1];
            for (var k = 0; k <= size / 2; k++)
            {
                var hz = (double)k * rate / size;
                bank[b][k] = hz <= left || hz >= right ? 0 : hz < centre ? (hz - left) / (centre - left) : (right - hz) / (right - centre);
            }
        }
        return bank;
    }

    private static void Fft(double[] re, double[] im)
    {
        var n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j |= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (var length = 2; length <= n; length *= 2)
        {
            var angle = -2 * Math.PI / length;
            for (var i = 0; i < n; i += length)
                for (var k = 0; k < length / 2; k++)
                {
                    double cos = Math.Cos(angle * k), sin = Math.Sin(angle * k);
                    int a = i + k, b = i + k + length / 2;
                    var tr = re[b] * cos - im[b] * sin;
                    var ti = re[b] * sin + im[b] * cos;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                }
        }
    }

    public void Dispose() => filterBanks.Clear();
}
