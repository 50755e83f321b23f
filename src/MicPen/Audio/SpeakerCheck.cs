/*
 * Holds one voice-match outcome: a score with its embedding, no score because nothing is
 * registered, or the too-short flag. Text turns these cases into a display string and checks
 * Unclear first.
 */
namespace MicPen.Audio;

/// <summary>
/// 声の照合の結果。<paramref name="Score"/> と <paramref name="Unclear"/> が同時に
/// 立つことはない。
/// </summary>
public readonly record struct SpeakerCheck(float? Score, float[]? Embedding = null, bool Unclear = false)
{
    /// <summary>まだ声が登録されていない。</summary>
    public static readonly SpeakerCheck Unregistered = new(null);

    /// <summary>声が短くて照合できなかった (返す照合結果がない)。</summary>
    public static readonly SpeakerCheck TooShort = new(null, Unclear: true);

    public static SpeakerCheck Of(float score, float[] embedding) => new(score, embedding);

    public string Text => Unclear
        ? "声が短くて判定できず"
        : Score is float s ? $"似ている度合い {s:0.00}" : "声の登録なし";
}
