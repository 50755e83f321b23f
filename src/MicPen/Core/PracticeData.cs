namespace MicPen.Core;

/// <summary>
/// 練習の台帳の中身。PracticeBook が JSON にして暗号化し、保存する。
/// </summary>
public sealed class PracticeData
{
    /// <summary>この端末で積んだ、見習い（仕事なし）の経験値</summary>
    public int Exp { get; set; }

    /// <summary>ほかの端末の見習いの経験値（端末→経験値）</summary>
    public Dictionary<string, int> OtherExp { get; set; } = [];

    /// <summary>この端末で積んだ、仕事ごとの経験値</summary>
    public Dictionary<string, int> JobExp { get; set; } = [];

    /// <summary>ほかの端末の仕事ごとの経験値（仕事→端末→経験値）</summary>
    public Dictionary<string, Dictionary<string, int>> OtherJobExp { get; set; } = [];

    /// <summary>この端末で積んだ、文体ごとの経験値</summary>
    public Dictionary<string, int> StyleExp { get; set; } = [];

    /// <summary>ほかの端末の文体ごとの経験値（文体→端末→経験値）</summary>
    public Dictionary<string, Dictionary<string, int>> OtherStyleExp { get; set; } = [];

    /// <summary>書き起こした文（新しいものが後ろ）。ほかの端末へは送らない</summary>
    public List<string> Texts { get; set; } = [];

    /// <summary>Texts の後ろから数えて、まだ聞き違いを確かめていない文の数</summary>
    public int UncheckedTexts { get; set; }

    /// <summary>確定した語</summary>
    public List<string> Confirmed { get; set; } = [];

    /// <summary>聞き違えた言い方→その記録</summary>
    public Dictionary<string, HeardStat> Heard { get; set; } = [];

    public List<MisheardCheck> Checks { get; set; } = [];

    public DateTimeOffset? LastCheckedAt { get; set; }

    public List<PracticeWord> Words { get; set; } = [];
}
