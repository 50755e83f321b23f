/*
 * Plain data holders for listening practice: per-word counts, a note of a misheard-word check, and
 * immutable records for a practice sample and its result.
 */
namespace MicPen.Core;

/// <summary>
/// 聞き取りの練習で、単語ごとに取っておく記録。
/// </summary>
public sealed class PracticeWord
{
    public string Text { get; set; } = "";
    /// <summary>
    /// Tries and Hits have independent setters, and nothing here keeps Hits at or below Tries.
    /// </summary>
    public int Tries { get; set; }
    public int Hits { get; set; }
    public bool LastHit { get; set; }
    public string? LastHeard { get; set; }
}

/// <summary>
/// 聞き取れなかった単語を調べたときの覚え。
/// </summary>
public sealed class MisheardCheck
{
    public DateTimeOffset At { get; set; }
    /// <summary>検べた文の数</summary>
    public int Sentences { get; set; }
    /// <summary>見つけた数</summary>
    public int Found { get; set; }
}

/// <summary>練習の見本1つ。</summary>
public sealed record PracticeItem(string Word, string Phrase);

/// <summary>練習の見本を1つ聞いた結果。</summary>
public sealed record PracticeOutcome(bool Hit, string Heard, int GainedExp);
