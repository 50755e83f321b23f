/*
 * Holds one recorded clip of 16 kHz mono 16-bit samples. It judges whether the clip holds any
 * voice by splitting it into 800-sample windows and comparing the loudest window's RMS with a
 * fixed threshold.
 */
namespace MicPen.Audio;

/// <summary>
/// 録った音ひとまとまり。16kHz モノラル 16bit。
/// </summary>
public sealed class AudioClip(short[] samples)
{
    private const int SampleRate = 16000;

    /// <summary>声の大きさを測る窓。50ms。</summary>
    private const int WindowSamples = 800;

    /// <summary>いちばん大きい窓でもこれより小さければ、声は入っていない (RMS 0〜1)。</summary>
    private const float SilentRms = 0.005f;

    public short[] Samples { get; } = samples;

    public TimeSpan Duration => TimeSpan.FromSeconds(Samples.Length / (double)SampleRate);

    /// <summary>50ms ごとに区切った窓のうち、いちばん大きい窓の RMS。</summary>
    public float MaxWindowRms()
    {
        float loudest = 0;
        for (int i = 0; i < Samples.Length; i += WindowSamples)
        {
            // The last window can be shorter than the others: 1000 samples give windows of 800 and
            // 200, and each is measured over its own length.
            loudest = Math.Max(loudest, Rms(Samples.AsSpan(i, Math.Min(WindowSamples, Samples.Length - i))));
        }
        return loudest;
    }

    public bool IsProbablySilent() => MaxWindowRms() < SilentRms;

    /// <summary>RMS を 0〜1 で返す (32768 で割る)。空なら 0。</summary>
    public static float Rms(ReadOnlySpan<short> samples)
    {
        if (samples.IsEmpty) return 0;
        double sum = 0;
        foreach (var s in samples) sum += (double)s * s;
        // Dividing by 32768 maps full-scale samples to about 1.0; a clip held at -32768 gives
        // exactly 1.
        return (float)(Math.Sqrt(sum / samples.Length) / 32768);
    }
}
