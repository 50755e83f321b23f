/*
 * Runs SpeakerVerifier's speech extraction and embedding on synthetic 16 kHz audio. Hiss makes
 * seeded uniform noise, and Voice builds a harmonic, formant-shaped signal for a Speaker. One test
 * expects ExtractSpeech to return null for noise alone and a span of bounded length around a
 * 1.2-second voice. The other enrolls three takes of one speaker and expects that speaker to
 * outscore another by more than 0.1.
 */
using MicPen.Audio;
using Xunit;

namespace MicPen.Tests;

// sherpa-onnx の代役 (stubs/SherpaOnnx) の上で、MicPen の VoiceActivity と SpeakerVerifier を通す。
public class VoiceTests
{
    private const int Rate = 16000;

    /// <summary>
    /// Pitch is the fundamental in Hz; Formants are resonance peaks in Hz.
    /// </summary>
    private record Speaker(double Pitch, double[] Formants);

    private static readonly Speaker Low = new(115, [700, 1200, 2600]);
    private static readonly Speaker High = new(215, [850, 1550, 3000]);

    // 静かな部屋のマイクの雑音くらい (RMS 約 0.0005)。level 113 で、ふつうの部屋の雑音 (RMS 約 0.002)
    private static short[] Hiss(double seconds, int seed, int level = 28)
    {
        var random = new Random(seed);
        // Each sample is uniform between −level and +level, seeded for repeatability.
        return Enumerable.Range(0, (int)(seconds * Rate)).Select(_ => (short)((random.NextDouble() * 2 - 1) * level)).ToArray();
    }

    // 声に似せた音: 基本周波数の倍音をフォルマントの山で形づけ、1 秒に 4 音節の強弱をつけて雑音に重ねる。
    // seed ごとに倍音の位相、声の高さとフォルマントが少しずつ変わる (同じ人の別の録音)。
    private static short[] Voice(Speaker speaker, double seconds, int seed, int noise = 28)
    {
        var random = new Random(seed);
        var phases = Enumerable.Range(0, 80).Select(_ => random.NextDouble() * 2 * Math.PI).ToArray();
        // Pitch and each formant shift by up to ±3% between seeds.
        var pitch = speaker.Pitch * (1 + (random.NextDouble() - 0.5) * 0.06);
        var formants = speaker.Formants.Select(f => f * (1 + (random.NextDouble() - 0.5) * 0.06)).ToArray();
        var wave = new double[(int)(seconds * Rate)];
        double phase = 0;
        for (var i = 0; i < wave.Length; i++)
        {
            var t = (double)i / Rate;
            // A 2% vibrato at 5 Hz; the phase is accumulated so the changing frequency stays
            // continuous.
            var f0 = pitch * (1 + 0.02 * Math.Sin(2 * Math.PI * 5 * t));
            phase += 2 * Math.PI * f0 / Rate;
            double x = 0;
            // Harmonics below 7 kHz, each weighted by 1/h and by its closeness to each formant: a
            // harmonic exactly on a formant gets 1 from it, one 100 Hz away gets 0.5. At the
            // lowest pitch, about 109 Hz, that is 64 harmonics, within the 80 random phases.
            for (var h = 1; h * f0 < 7000; h++)
                x += formants.Sum(f => 1 / (1 + Math.Pow((h * f0 - f) / 100, 2))) / h * Math.Sin(h * phase + phases[h]);
            // The envelope falls to zero at every quarter second.
            wave[i] = x * Math.Abs(Math.Sin(4 * Math.PI * t));
        }
        var peak = wave.Max(Math.Abs);
        var hiss = Hiss(seconds, seed + 1000, noise);
        // Normalized so the loudest sample is 8000 before the noise is added.
        return wave.Select((x, i) => (short)(x / peak * 8000 + hiss[i])).ToArray();
    }

    // 雑音が続くと VoiceActivity は増幅を上限近くまで上げる (6 秒あれば上がりきる)。それでも雑音を声と取らない
    [Theory]
    [InlineData(2, 28)]
    [InlineData(6, 113)]
    public void SpeechIsFoundInAVoiceAndNotInNearSilence(double noiseSeconds, int noise)
    {
        // Noise alone, even six seconds at the louder level, must yield no speech.
        Assert.Null(SpeakerVerifier.ExtractSpeech(Hiss(noiseSeconds, 1, noise), StandbyModels.Voice.FilePath, out _));

        short[] clip = [.. Hiss(noiseSeconds, 2, noise), .. Voice(Low, 1.2, 3, noise), .. Hiss(1, 4, noise)];
        var speech = SpeakerVerifier.ExtractSpeech(clip, StandbyModels.Voice.FilePath, out _);
        Assert.NotNull(speech);
        // 1.2 秒の声から、話し始めの確かめ (0.15 秒) の分が欠け、話し終わりの待ち (0.3 秒) の分が続き、
        // 前後の切片 (0.05 秒ずつ) が足される
        Assert.InRange(speech.Length, 1.3 * Rate, 1.55 * Rate);
    }

    [Fact]
    public void AnEnrolledVoiceScoresHigherForItsSpeakerThanForAnother()
    {
        using var verifier = new SpeakerVerifier(StandbyModels.Speaker.FilePath);
        float[] Take(Speaker speaker, int seed)
        {
            short[] clip = [.. Hiss(0.3, seed), .. Voice(speaker, 2, seed), .. Hiss(0.3, seed + 1)];
            // ExtractSpeech is expected to find speech in each padded two-second take; that speech
            // is then embedded.
            return verifier.EmbedSpeech(SpeakerVerifier.ExtractSpeech(clip, StandbyModels.Voice.FilePath, out _)!);
        }

        float[][] takes = [Take(Low, 10), Take(Low, 20), Take(Low, 30)];
        // The voiceprint averages three takes of the low speaker, each recorded with a different
        // seed.
        var voiceprint = new Voiceprint(StandbyModels.VoiceprintModelId, SpeakerVerifier.Average(takes),
            DateTimeOffset.Now, takes, 0.05f, takes.Length);

        var self = SpeakerVerifier.Score(voiceprint, Take(Low, 40));
        var other = SpeakerVerifier.Score(voiceprint, Take(High, 50));
        // The enrolled speaker must beat the other by more than 0.1; on failure, the message
        // prints both scores.
        Assert.True(self > other + 0.1f, $"self {self:0.00}, other {other:0.00}");
    }
}
