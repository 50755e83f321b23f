using System.Text.Json.Serialization;

namespace MicPen.Audio;

/// <summary>
/// 登録した自分の声。<paramref name="Embedding"/> は登録のとき読み上げた声の平均。
/// <paramref name="Samples"/> の先頭 <paramref name="AnchorCount"/> 件は登録のときの声で、
/// その後ろは使っているうちに覚えた声。
/// </summary>
public sealed record Voiceprint(
    string Model, float[] Embedding, DateTimeOffset EnrolledAt, float[][]? Samples, float SpeechRms, int AnchorCount)
{
    private int Anchors => Math.Clamp(AnchorCount, 0, Samples?.Length ?? 0);

    [JsonIgnore]
    public int LearnedCount => (Samples?.Length ?? 0) - Anchors;

    /// <summary>覚えた声を忘れ、登録のときの声だけを残す。</summary>
    public Voiceprint WithoutLearned() => this with { Samples = Samples?[..Anchors] };
}
