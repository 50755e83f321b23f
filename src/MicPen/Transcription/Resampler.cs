/*
 * Linear-interpolation resampler that carries its fractional read position and the last input
 * sample across calls, so consecutive chunks resample as one stream.
 */
namespace MicPen.Transcription;

/// <summary>
/// 線形補間リサンプラ。ストリーミングをまたいで位相を引き継ぐので境界で
/// サンプルを落とさない。
/// </summary>
internal sealed class Resampler(int fromRate, int toRate) : IResampler
{
    private readonly double step = (double)fromRate / toRate;
    private double position;
    private short previous;

    public short[] Process(ReadOnlySpan<short> input)
    {
        if (input.IsEmpty)
            return [];
        var output = new List<short>((int)(input.Length / step) + 2);
        while (true)
        {
            int index = (int)Math.Floor(position);
            if (index + 1 >= input.Length)
                break;
            double fraction = position - index;
            short a = index < 0 ? previous : input[index];
            short b = input[index + 1];
            output.Add((short)Math.Round(a + (b - a) * fraction));
            position += step;
        }
        // Moves the position onto the next chunk's indices. Example: with step 3 and 10 samples,
        // outputs come from 0, 3 and 6, position reaches 9 and becomes -1, so the next call's
        // index -1 reads previous.
        position -= input.Length;
        previous = input[^1];
        return output.ToArray();
    }
}
