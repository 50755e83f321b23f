/*
 * Contract taking a read-only span of samples and returning a short array.
 */
namespace MicPen.Transcription;

internal interface IResampler
{
    short[] Process(ReadOnlySpan<short> input);
}
