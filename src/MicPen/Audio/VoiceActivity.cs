namespace MicPen.Audio;

/// <summary>
/// Tells speech from silence while recording and listening. It runs the Silero
/// model through sherpa-onnx.
/// </summary>
public sealed class VoiceActivity : IDisposable
{
    // The model works on normalized levels, so it gets them here. Otherwise a quiet
    // microphone's speech sits under the model's floor.
    private const float TargetPeakRms = 0.03f;
    /// <summary>
    /// Gain is 0.03 over the loudest recent RMS. 0.01 gives 3, 0.001 is held to 16, and anything
    /// above 0.03 is held to 1, so audio is never made quieter.
    /// </summary>
    private const float MaxGain = 16f;

    /// <summary>The number of recent buffers the gain is normalized against.</summary>
    private const int PeakWindowBuffers = 60;

    private readonly SherpaOnnx.VoiceActivityDetector detector;
    private readonly Queue<float> recentRms = new();

    public VoiceActivity(string modelPath)
    {
        var config = new SherpaOnnx.VadModelConfig();
        config.SileroVad.Model = modelPath;
        config.SileroVad.Threshold = 0.5f;
        config.SileroVad.MinSpeechDuration = 0.15f;
        config.SileroVad.MinSilenceDuration = 0.3f;
        // 512 samples at 16 kHz is 32 ms per window.
        config.SileroVad.WindowSize = 512;
        config.SileroVad.MaxSpeechDuration = 30;
        // Nothing here resamples, so callers must already supply 16 kHz audio.
        config.SampleRate = 16000;
        config.NumThreads = 1;

        detector = new SherpaOnnx.VoiceActivityDetector(config, 60);
    }

    public bool Process(ReadOnlySpan<short> samples)
    {
        // The model gets gain-corrected audio, and that audio is not kept.
        float rms = AudioClip.Rms(samples);

        recentRms.Enqueue(rms);
        // A loud buffer lifts the peak at once, but its effect on the gain lasts until 60 more
        // buffers have come in.
        if (recentRms.Count > PeakWindowBuffers) recentRms.Dequeue();

        // The samples go back to floating point in -1..1, which the model runs on. The
        // guard stops a whole window of silence from dividing 0 by 0.
        float gain = Math.Clamp(
            TargetPeakRms / Math.Max(recentRms.Max(), 0.0001f),
            1f,
            MaxGain);
        var audio = new float[samples.Length];
        for (int i = 0; i < samples.Length; i++)
            audio[i] = Math.Clamp(samples[i] / 32768f * gain, -1f, 1f);

        detector.AcceptWaveform(audio);

        // Nothing here needs the finished segments the detector hands over.
        while (!detector.IsEmpty()) detector.Pop();

        return detector.IsSpeechDetected();
    }

    /// <summary>
    /// Throws away everything fed in so far, including unfinished speech.
    /// </summary>
    public void Reset()
    {
        // Clearing the levels too makes the gain start over.
        detector.Reset();
        recentRms.Clear();
    }

    public void Dispose() => detector.Dispose();
}
