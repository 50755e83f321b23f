namespace MicPen.Audio;

/// <summary>
/// Receives captured samples. The span is only valid during the call.
/// </summary>
public delegate void SamplesHandler(ReadOnlySpan<short> samples);

public delegate SpeakerCheck SpeakerScorer(short[] speech);

/// <summary>
/// VoiceActivity.Process has this signature, so it can serve as one.
/// </summary>
public delegate bool SpeechDetector(ReadOnlySpan<short> samples);
