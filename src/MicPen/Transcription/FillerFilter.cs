/*
 * Removes filler words from a transcription that arrives in fragments, one Push call per fragment.
 * Each call first prepends the text held back by the previous call. It then cuts off a tail that
 * may be an unfinished filler or trailing commas, cleans the rest through TextPostProcessor, and
 * records whether the last emitted character is a boundary. A call with end=true flushes
 * everything and resets the state for the next utterance.
 */
using System.Text.RegularExpressions;

namespace MicPen.Transcription;

/// <summary>
/// 断片ごとに届く書き起こしから、フィラー（「えー」「あのー」「えっと」など）を取り除きます。
/// 断片の末尾が言いかけのフィラーやその直前の読点で終わるときは、その部分を保留して
/// 次の断片とつなげてから判定します。終端（end=true）では保留分もすべて整形して出します。
/// </summary>
public sealed partial class FillerFilter
{
    private string held = "";
    private bool atBoundary = true;
    private bool emitted; // この区切りでもう何か出したか

    public string Push(string text, bool end)
    {
        // Held text goes first so that a filler split across two fragments is checked as a whole.
        var input = held + text;
        held = "";
        if (!end)
        {
            var keep = HoldStart(input);
            held = input[keep..];
            input = input[..keep];
        }
        var output = TextPostProcessor.CleanCommas(TextPostProcessor.RemoveFillers(input, atBoundary));
        // まだ何も出していないときは、先頭に残った句読点を落とす。
        if (!emitted) output = LeadingPunctuation().Replace(output, "");
        // まだ何も出していないのに空白だけが残ったときは出さず、次の断片へ回す。
        if (!emitted && !end && output.Length > 0 && output.Trim().Length == 0)
        {
            held = output + held;
            return "";
        }
        if (output.Length > 0)
        {
            emitted = true;
            atBoundary = TextPostProcessor.IsFillerBoundary(output[^1]); // 次の断片の先頭が切れ目かどうか
        }
        // 終端では状態を初めに戻す。
        if (end)
        {
            atBoundary = true;
            emitted = false;
        }
        return output;
    }

    /// <summary>言いかけのフィラーと、その直前の読点を次の断片まで保留する位置を返す。</summary>
    private int HoldStart(string input)
    {
        var hold = input.Length;
        for (var k = 0; k < input.Length; k++)
        {
            // 切れ目の直後から末尾までがフィラーの言いかけなら、そこから保留する。
            if ((k == 0 ? atBoundary : TextPostProcessor.IsFillerBoundary(input[k - 1]))
                && FillerInProgress().IsMatch(input[k..])) { hold = k; break; }
        }
        // 末尾の読点も、次の断片を見てから整形するため保留する。
        while (hold > 0 && input[hold - 1] is ',' or '、') hold--;
        return hold;
    }

    /// <summary>末尾まで言いかけのフィラー（「え」「あの」「えーっ」「ま」など）。「あんまり」は当たらない。</summary>
    [GeneratedRegex(@"^(?:え(?:ー+(?:っ(?:と(?:ね)?)?|と(?:ね)?)?|え(?:と(?:ね)?)?|っ(?:と(?:ね)?)?)?|あ(?:の(?:ー+|う)?|ー+)?|そ(?:の(?:ー+)?)?|う(?:ー(?:ん+|む)?)?|ん(?:ー+)?|ま(?:あ(?:ー+)?)?)$")]
    private static partial Regex FillerInProgress();

    [GeneratedRegex(@"^\s*[、。,.，．]+")]
    private static partial Regex LeadingPunctuation();
}
