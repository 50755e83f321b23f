/*
 * Declares source-generated regular expressions for cleaning speech-recognition text: filler
 * interjections, utterances made of a single mark, runs of commas, commas before a sentence-ending
 * mark, leading junk, and spaces between Japanese characters. Each pattern is a private partial
 * method, so only code inside this class can use it.
 */
using System.Text.RegularExpressions;

namespace MicPen.Transcription;

/// <summary>
/// 音声認識結果の後処理で使う正規表現群。
/// 間投詞（「えーっと」「あのー」等）や余分な句読点、日本語文字間の空白を検出する。
/// </summary>
public static partial class FillerProcessor
{
    /// <summary>
    /// For example, at the start of "えーっと、今日は" the match is "えーっと、", trailing comma included. In
    /// "えーっとですね" nothing matches, because "で" fails the lookahead and the bare "えー" branch rejects
    /// the following "っ".
    /// </summary>
    [GeneratedRegex(
        // 間投詞本体。直前は文頭・空白・句読点・括弧に限る（後読み）。
        // 「えーっと」系は直後の「ね」も含める。
        // 直後が空白・句読点・文末のときだけ間投詞とみなし、単語の途中での誤検出を避ける。
        // 長音付きの「えー」は直後が「っ」でなければ、区切りが無くても間投詞とみなす。
        // 間投詞に続く「、」「,」「…」・空白もまとめて取り込む。
        @"(?<=^|[\s、。！？!?,.「」])(?:(?:(?:えーっと|えーと|ええと|えっと)ね?|えー+|あのー+|あのう|そのー+|うーん+|うーむ|んー+|あー+|まあー+)(?=[\s、。！？!?,.…]|$)|えー+(?![ーっ]))[、,…\s]*")]
    private static partial Regex FillerPattern();

    /// <summary>
    /// 句読点・空白・括弧の一文字だけからなる発話。
    /// </summary>
    [GeneratedRegex(@"^[\s、。！？!?,.「」]$")]
    private static partial Regex BareMarkPattern();

    /// <summary>
    /// 連続した「、」「,」の列。
    /// </summary>
    [GeneratedRegex(@"[、,]{2,}")]
    private static partial Regex PunctuationRunPattern();

    /// <summary>
    /// 強句読点の直前に並ぶ「、」「,」。強句読点はグループ 1 に取り出す。
    /// </summary>
    [GeneratedRegex(@"[、,]+([。！？!?])")]
    private static partial Regex FlattenPunctuationPattern();

    /// <summary>
    /// 先頭に残った空白・句読点。
    /// </summary>
    [GeneratedRegex(@"^[\s、。,.]+")]
    private static partial Regex JunkCleanupPattern();

    /// <summary>
    /// ひらがな・カタカナ・漢字・CJK 記号・全角/半角形の文字に挟まれた
    /// 半角・全角スペース。英数字とのスペースは対象外。
    /// </summary>
    [GeneratedRegex(
        @"(?<=[\p{IsHiragana}\p{IsKatakana}\p{IsCJKUnifiedIdeographs}\p{IsCJKSymbolsandPunctuation}\p{IsHalfwidthandFullwidthForms}])[ \u3000]+(?=[\p{IsHiragana}\p{IsKatakana}\p{IsCJKUnifiedIdeographs}\p{IsCJKSymbolsandPunctuation}\p{IsHalfwidthandFullwidthForms}])")]
    private static partial Regex IntraWordSpaceRegex();
}
