using System.IO;
using MicPen.Audio;
using Xunit;

namespace MicPen.Tests;

public sealed class AudioTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("micpen-audio-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// 16 samples per millisecond, that is 16 kHz.
    /// </summary>
    private static short[] Filled(short value, int ms) => Enumerable.Repeat(value, ms * 16).ToArray();

    [Fact]
    public void ClipMeasuresItsLoudestWindowAndTellsSilence()
    {
        // 20 out of 32768 is an RMS of about 0.0006. Samples 8000 to 8800 are 800 samples, one 50
        // ms window, and ±3277 gives about 0.1.
        var samples = Filled(20, 1000);
        // 50ms の窓 1 つだけ大きい (RMS 0.1)。全体の RMS なら 0.03 ほどにしかならない
        for (var i = 8000; i < 8800; i++) samples[i] = (short)(i % 2 == 0 ? 3277 : -3277);

        Assert.Equal(0.1f, new AudioClip(samples).MaxWindowRms(), 3);
        Assert.False(new AudioClip(samples).IsProbablySilent());
        Assert.True(new AudioClip(Filled(20, 1000)).IsProbablySilent());
        Assert.Equal(0f, AudioClip.Rms([]));
    }

    // S は声、N は声でない音、Z は無音 (マイクから何も届かない)。数字は 50ms のバッファの数。
    [Theory]
    [InlineData(false, "S10 N40", AutoStopReason.Silence)]
    [InlineData(false, "N100", AutoStopReason.NoSpeech)]
    [InlineData(true, "Z60", AutoStopReason.NoSound)]
    [InlineData(true, "S10 N2000", AutoStopReason.None)]
    public void TalkStopsByItselfForEachReason(bool held, string pattern, AutoStopReason expected)
    {
        // A buffer counts as voice only when its first sample is 3000.
        var detector = new AutoStopDetector(samples => samples[0] == 3000);
        if (held)
        {
            // With the silence and no-speech limits out of reach, only the no-sound rule can stop
            // Z60, and S10 N2000 never stops.
            detector.StopAfterSilenceMs = int.MaxValue;
            detector.NoSpeechTimeoutMs = int.MaxValue;
        }
        var stops = new List<bool>();
        foreach (var part in pattern.Split(' '))
        {
            var value = part[0] switch { 'S' => (short)3000, 'N' => (short)100, _ => (short)0 };
            for (var i = 0; i < int.Parse(part[1..]); i++) stops.Add(detector.Process(Filled(value, 50)));
        }

        Assert.Equal(expected, detector.Reason);
        // 止めるのは、ちょうど最後のバッファで長さが届いた時
        Assert.DoesNotContain(true, stops[..^1]);
        Assert.Equal(expected != AutoStopReason.None, stops[^1]);
    }

    private static Voiceprint Enrolled(params float[][] takes) =>
        new("model#v2", SpeakerVerifier.Average(takes), DateTimeOffset.Now, takes, 0.04f, takes.Length);

    [Fact]
    public void VoiceprintIsSavedAndLoadedBack()
    {
        var path = Path.Combine(dir, "voiceprint.json");
        var saved = Enrolled([1f, 0.2f, 0f], [0.9f, 0.3f, 0.1f], [1f, 0.1f, 0.1f]);
        new VoiceprintStore(path).Save(saved, "登録");

        var store = new VoiceprintStore(path);
        var loaded = store.Load()!;
        Assert.True(store.Exists);
        Assert.Equal((saved.Model, saved.EnrolledAt, saved.SpeechRms, saved.AnchorCount),
            (loaded.Model, loaded.EnrolledAt, loaded.SpeechRms, loaded.AnchorCount));
        Assert.Equal(saved.Embedding, loaded.Embedding);
        Assert.Equal(saved.Samples!, loaded.Samples!);

        store.Delete();
        Assert.Null(store.Load());
    }

    [Fact]
    public void LearnedVoicesAreCountedKeptToTheLimitAndForgotten()
    {
        var store = new VoiceprintStore(Path.Combine(dir, "voiceprint.json"));
        var enrolled = Enrolled([1f, 0f], [0.9f, 0.1f]);
        store.Save(enrolled, "登録");
        var memory = new VoiceMemory(store, enrolled);
        // Five more than the limit are remembered, so the oldest five learned voices, [1, 0]
        // through [1, 4], are dropped.
        for (var i = 0; i < VoiceMemory.MaxLearned + 5; i++) memory.Remember([1f, i]);
        memory.Flush();

        var saved = store.Load()!;
        Assert.Equal(VoiceMemory.MaxLearned, saved.LearnedCount);
        // 古いものから忘れ、登録のときの声は残す
        Assert.Equal(enrolled.Samples!, saved.Samples![..2]);
        Assert.Equal([1f, 5f], saved.Samples[2]);
        var forgotten = saved.WithoutLearned();
        Assert.Equal(0, forgotten.LearnedCount);
        Assert.Equal(enrolled.Samples!, forgotten.Samples!);

        // 登録した声を消したあとで保存しても、消した声を書き戻さない
        store.Delete();
        memory.Remember([1f, 0f]);
        memory.Flush();
        Assert.False(store.Exists);
    }

    [Fact]
    public void MemoryScoresTheEnrolledVoiceAboveAnotherAndLearnsOnlyInScore()
    {
        float[] own = [1f, 0.2f, 0.1f], other = [0.1f, 1f, 0.4f];
        var memory = new VoiceMemory(new VoiceprintStore(Path.Combine(dir, "voiceprint.json")),
            Enrolled([1f, 0.25f, 0.1f], [0.95f, 0.2f, 0.15f], [1f, 0.15f, 0.05f]));
        Assert.True(memory.Score(own) > 0.9f);
        Assert.True(memory.Score(other) < 0.5f);

        // 覚えた声は照合に効くが、覚えるかを決める登録の声との照合には効かない
        for (var i = 0; i < SpeakerVerifier.TopCount; i++) memory.Remember(other);
        Assert.True(memory.Score(other) > 0.9f);
        Assert.True(memory.ScoreEnrolled(other) < 0.5f);
        Assert.Equal(SpeakerVerifier.TopCount, memory.LearnedCount);
    }
}
