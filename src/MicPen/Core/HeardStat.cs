/*
 * Counts sightings and tallies each misheard form; Flagged recomputes the sum of those tallies on
 * every read.
 */
namespace MicPen.Core;

/// <summary>
/// 聞こえ方の記録。何と聞き違えたかを、その回数ごとに持つ。
/// </summary>
public sealed class HeardStat
{
    public int Seen { get; set; }

    /// <summary>聞き違えた回数の合計</summary>
    public int Flagged => As.Values.Sum();

    /// <summary>聞き違えた言い方と、その回数</summary>
    public Dictionary<string, int> As { get; set; } = new();
}
