/*
 * Cleans recognizer output in a fixed order: non-speech tags, then whole hallucinated sentences,
 * then fillers, then spaces between Japanese characters, and finally comma runs and leading
 * punctuation. The helper methods expose single steps of that pipeline. When the text does not
 * start at a boundary, RemoveFillers prefixes a dummy 'x' so the start-of-text lookbehind cannot
 * fire, and then cuts that character off again.
 */
using System.Text.RegularExpressions;

namespace MicPen.Transcription;

/// <summary>
/// 認識結果の整形。フィラー (えーと/えー など) と無音時の幻覚フレーズ、
/// 非音声タグを除き、空白と句読点を整える。
/// </summary>
public static partial class TextPostProcessor
{
    // 日本語モデルの幻覚 (無音区間で出やすい定型文)。
    // 空白・句読点を除いた文全体が一致するときだけ落とし、本文中のフレーズは残す。
    private static readonly string[] HallucinatedSentences =
    [
        "ご視聴ありがとうございました",
        "最後までご視聴いただきありがとうございました",
        "最後までご視聴頂きありがとうございました",
        "チャンネル登録よろしくお願いします",
        "チャンネル登録お願いします",
        "チャンネル登録をお願いします",
        "おやすみなさい",
    ];

    public static string Process(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        text = text.Replace("\r\n", "\n").Trim();
        // Tags are removed before sentences are compared, so '[MUSIC]ご視聴ありがとうございました。' is still
        // recognized and dropped.
        text = NonSpeechTag().Replace(text, "");
        text = RemoveHallucinatedSentences(text);
        // Fillers are removed before spaces are collapsed. In '今日は えーと 行く' the space before えーと is
        // its boundary, and that space would be gone afterwards.
        text = Filler().Replace(text, "");
        text = SpaceBetweenJapanese().Replace(text, "");
        text = CleanPunctuation(text);
        return text.Trim();
    }

    /// <summary>日本語文字のあいだのスペースを落とす。</summary>
    public static string RemoveSpacesBetweenJapanese(string text) =>
        SpaceBetweenJapanese().Replace(text, "");

    /// <summary>フィラーを落とす。<paramref name="startsAtBoundary"/> でなければ、
    /// 先頭のフィラーは区切りの直後ではないものとして残す。</summary>
    internal static string RemoveFillers(string text, bool startsAtBoundary) =>
        startsAtBoundary
            ? Filler().Replace(text, "")
            : Filler().Replace("x" + text, "")[1..];

    /// <summary>連続する読点を 1 つにし、停止記号の直前の読点を落とす。</summary>
    internal static string CleanCommas(string text) =>
        CommaBeforePeriod().Replace(RepeatedComma().Replace(text, "、"), "$1");

    /// <summary>フィラーの直前の区切りになる文字 (空白・句読点・停止記号・かぎ括弧) か。</summary>
    internal static bool IsFillerBoundary(char c) => FillerBoundary().IsMatch(c.ToString());

    /// <summary>
    /// Splits the text into sentences with their trailing stop marks, or bare runs of marks, and
    /// joins back every piece whose stripped form is not exactly a listed phrase.
    /// '今日はご視聴ありがとうございました。' survives, while 'ご視聴ありがとうございました！' is dropped.
    /// </summary>
    private static string RemoveHallucinatedSentences(string text) =>
        string.Concat(
            SentenceWithDelimiter().Matches(text).Select(m => m.Value)
                .Where(s =>
                {
                    var normalized = SentenceNoise().Replace(s, "");
                    // Pieces made only of marks or whitespace normalize to empty and are kept, so
                    // line breaks survive.
                    return normalized.Length == 0 || !HallucinatedSentences.Contains(normalized);
                }));

    // 読点の連続を畳み、停止記号の前の読点と先頭の句読点を落とす。
    private static string CleanPunctuation(string text) =>
        LeadingPunctuation().Replace(CleanCommas(text), "");

    // [BLANK_AUDIO] / [MUSIC] / (音楽) などの記法。本文から除く。
    [GeneratedRegex(@"\[\s*(?:BLANK_AUDIO|MUSIC|音楽|拍手|笑い?|無音)\s*\]|[(（]\s*(?:音楽|拍手|笑い?|無音|字幕)\s*[)）]|[♪♫]+[～〜]*")]
    private static partial Regex NonSpeechTag();
    [GeneratedRegex(@"[^。！？!?\n]+[。！？!?\n]*|[。！？!?\n]+")]
    private static partial Regex SentenceWithDelimiter();
    [GeneratedRegex(@"[\s。、！？!?,.]")]
    private static partial Regex SentenceNoise();

    // フィラー。文頭・句読点・空白・かぎ括弧の直後にあり、区切りか文末が続くものだけを
    // 後ろの読点・空白ごと落とす。「えー」は「えーっ」でなければ区切りがなくても落とす。
    [GeneratedRegex(@"(?<=^|[\s、。！？!?,.「」])(?:(?:(?:えーっと|えーと|ええと|えっと)ね?|えー+|あのー+|あのう|そのー+|うーん+|うーむ|んー+|あー+|まあー+)(?=[\s、。！？!?,.…]|$)|えー+(?![ーっ]))[、,…\s]*")]
    private static partial Regex Filler();
    /// <summary>フィラーの直前の区切りになる 1 文字。</summary>
    [GeneratedRegex(@"^[\s、。！？!?,.「」]$")]
    private static partial Regex FillerBoundary();
    // 日本語文字 (ひらがな・カタカナ・漢字・記号・全角形) のあいだの空白。
    [GeneratedRegex(@"(?<=[\p{IsHiragana}\p{IsKatakana}\p{IsCJKUnifiedIdeographs}\p{IsCJKSymbolsandPunctuation}\p{IsHalfwidthandFullwidthForms}])[ 　]+(?=[\p{IsHiragana}\p{IsKatakana}\p{IsCJKUnifiedIdeographs}\p{IsCJKSymbolsandPunctuation}\p{IsHalfwidthandFullwidthForms}])")]
    private static partial Regex SpaceBetweenJapanese();
    /// <summary>
    /// Each run of two or more commas of either kind becomes a single '、' in CleanCommas, so ',,'
    /// also turns into '、'.
    /// </summary>
    [GeneratedRegex(@"[、,]{2,}")]
    private static partial Regex RepeatedComma();
    /// <summary>
    /// A comma before a stop mark is replaced by the mark alone: '行く、。' becomes '行く。'.
    /// </summary>
    [GeneratedRegex(@"[、,]+([。！？!?])")]
    private static partial Regex CommaBeforePeriod();
    /// <summary>
    /// Strips whitespace, commas and periods at the very start; '！' and '？' are not in this set.
    /// </summary>
    [GeneratedRegex(@"^[\s、。,.]+")]
    private static partial Regex LeadingPunctuation();
}
