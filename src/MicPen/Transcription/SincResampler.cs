/*
 * Upsamples by 3/2 with a windowed-sinc filter. Output n sits at input time 2n/3, which is split
 * into an integer position and one of three precomputed coefficient phases. Input is appended to a
 * buffer that starts with 16 zeros. Each output reads taps from position-15 through position+16,
 * so the loop stops once the rightmost tap is not yet buffered. Samples no longer needed are
 * trimmed afterwards, while bufferStart and produced carry over to the next call.
 */
namespace MicPen.Transcription;

/// <summary>
/// 3/2 倍のリサンプラ (ブラックマン窓 Sinc、±16 サンプル)。
///
/// 係数は 3 位相ぶん事前計算し、出力 n の位相は (2n) mod 3。
/// 先頭は 16 サンプルの無音で補う。
/// </summary>
internal sealed class SincResampler : IResampler
{
    private const int Up = 3, Down = 2, HalfWidth = 16;
    private const double Cutoff = 0.95;

    /// <summary>
    /// 位相ごとの係数 (各 2 × <see cref="HalfWidth"/> 個、和が 1 になるよう正規化)。
    /// </summary>
    private static readonly float[][] Phases = BuildPhases();

    private readonly List<short> buffer = Enumerable.Repeat((short)0, HalfWidth).ToList();
    private long bufferStart = -HalfWidth; // buffer[0] の入力サンプル位置
    private long produced;                 // 出力サンプル数

    public short[] Process(ReadOnlySpan<short> input)
    {
        foreach (var value in input)
            buffer.Add(value);
        var output = new List<short>(input.Length * Up / Down + 2);
        while (true)
        {
            // Example: n = 4 gives rescaled 8, position 2 and phase 2, that is input time 2 + 2/3.
            long rescaled = produced * Down; // 入力の 1/3 サンプル単位
            long position = rescaled / Up;
            int phase = (int)(rescaled % Up);
            // position + HalfWidth < bufferStart + buffer.Count (最も右の参照点)
            if (position + HalfWidth - bufferStart >= buffer.Count)
                break;
            var weights = Phases[phase];
            // Buffer index of input sample position-15; the 32 weights then cover samples
            // position-15 through position+16.
            int first = (int)(position - HalfWidth + 1 - bufferStart);
            double value = 0;
            for (int index = 0; index < weights.Length; index++)
                value += buffer[first + index] * weights[index];
            output.Add((short)Math.Clamp(Math.Round(value), short.MinValue, short.MaxValue));
            produced++;
        }
        // Buffer index of the first input sample the next output will need (its position minus
        // 15); everything before it can be dropped.
        var keepFrom = (int)(produced * Down / Up - HalfWidth + 1 - bufferStart);
        if (keepFrom > 0)
        {
            buffer.RemoveRange(0, keepFrom);
            bufferStart += keepFrom;
        }
        return output.ToArray();
    }

    /// <summary>
    /// ブラックマン窓 Sinc。位相 p は出力時刻の端数 p/3 を表し、
    /// 重みを 1 に正規化して出力直流が入力のまま通るようにする。
    /// </summary>
    private static float[][] BuildPhases()
    {
        var result = new float[Up][];
        for (int phase = 0; phase < Up; phase++)
        {
            double frac = phase / (double)Up;
            var raw = new double[HalfWidth * 2];
            for (int index = 0; index < raw.Length; index++)
            {
                // Offset of this tap's input sample from the output time, in input samples; the
                // sinc cutoff is scaled by 0.95.
                double distance = index - HalfWidth + 1 - frac;
                double sinc = distance == 0
                    ? 1
                    : Math.Sin(Math.PI * Cutoff * distance) / (Math.PI * Cutoff * distance);
                double window = 0.42 - 0.5 * Math.Cos(2 * Math.PI * (distance + HalfWidth) / (2 * HalfWidth))
                    + 0.08 * Math.Cos(4 * Math.PI * (distance + HalfWidth) / (2 * HalfWidth));
                raw[index] = sinc * window;
            }
            var total = raw.Sum();
            result[phase] = raw.Select(value => (float)(value / total)).ToArray();
        }
        return result;
    }
}
