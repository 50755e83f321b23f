/*
 * Turns recognized text into pieces, replacing spoken trigger phrases with hotkey presses or
 * snippet text. The constructor expands every configured phrase into normalized variants and puts
 * them in one flat table, with voice keys first. Push scans left to right, takes the longest
 * variant at each position and keeps other characters as plain text. When end is false, a phrase
 * cut off at the chunk's end, or an undelimited match at the very end, is kept in held and
 * prepended to the next call's text.
 */
using MicPen.Core;
using MicPen.Hotkeys;

namespace MicPen.Transcription;

/// <summary>
/// きっかけのことば (VoiceKeys) と置き換え発話 (スニペット) を認識結果の中から見つけ、
/// その位置にホットキーの送出または置き換えの文章を挿入した欠片列にする。
/// </summary>
public sealed class VoiceKeyDetector
{
    private const int MaxVariantsPerPhrase = 256;

    // 置き換え発話のキー列。共有する空のリストなので変更しない。
    private static readonly List<Hotkey> NoKeys = [];

    private readonly (string Phrase, List<Hotkey> Keys, string? Replacement)[] phrases;
    private string held = "";

    public VoiceKeyDetector(IEnumerable<VoiceKey> voiceKeys)
        : this(voiceKeys, null) { }

    /// <param name="snippets">置き換え発話。一致するとその文章を打つ。</param>
    public VoiceKeyDetector(IEnumerable<VoiceKey> voiceKeys, IEnumerable<VoiceSnippet>? snippets)
    {
        var entries = new List<(string, List<Hotkey>, string?)>();
        foreach (var vk in voiceKeys)
        {
            // A voice key whose key sequence fails to parse contributes no variants at all.
            if (!Hotkey.TryParseSequence(vk.Keys, out var keys))
                continue;
            entries.AddRange(from variant in ExpandPhrase(vk.Phrase) select (variant, keys, (string?)null));
        }
        foreach (var snippet in snippets ?? [])
        {
            if (snippet.Text.Length == 0)
                continue; // 文章が空の行は句にしない
            entries.AddRange(from variant in ExpandPhrase(snippet.Phrase)
                             select (variant, NoKeys, snippet.Text));
        }
        phrases = [.. entries];
    }

    /// <summary>認識結果を欠片列にする。<paramref name="end"/> でないときは、
    /// 句の途中で途切れた末尾や区切りの付かない一致を次の呼び出しまで抱える。</summary>
    public List<TypedPiece> Push(string text, bool end)
    {
        text = held + text;
        held = "";
        var output = new List<TypedPiece>();
        var plain = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            // Checked before matching. With text '今日はエン' and phrase 'エンター', everything from エ is
            // held and only '今日は' is emitted; a next chunk 'ター。' completes the phrase.
            if (!end && IsStartOfPhrase(text, i))
            {
                held = text[i..];
                break;
            }
            var (length, keys, replacement) = LongestMatchAt(text, i);
            if (length == 0)
            {
                plain.Append(text[i]);
                i++;
                continue;
            }

            // 一致の後ろに続く空白・停止記号までを一致に含める
            int matchEnd = i + length;
            // Trailing spaces and stop marks are consumed with the match and never typed. In
            // 'エンター。次' the match ends after 。 and 次 stays plain.
            while (matchEnd < text.Length && IsTerminator(text[matchEnd]))
                matchEnd++;
            // A match followed directly by another character, as in 'エンターテイメント', is taken as part
            // of a longer word and typed as is.
            if (matchEnd == i + length && matchEnd < text.Length)
            {
                // 一致に区切りが付かない: 長い語の一部なので普通の文字として扱う
                plain.Append(text, i, length);
                i += length;
                continue;
            }

            // A bare match at the end of a non-final chunk may still grow into a longer word, so
            // it waits for the next chunk.
            if (matchEnd == text.Length && matchEnd == i + length && !end)
            {
                held = text[i..];
                break;
            }

            if (plain.Length > 0)
                output.Add(TypedPiece.Of(plain.ToString()));
            plain.Clear();
            if (replacement is not null)
                output.Add(TypedPiece.Snippet(replacement));
            else
                output.AddRange(keys.Select(TypedPiece.Press));
            i = matchEnd;
        }
        if (plain.Length > 0)
            output.Add(TypedPiece.Of(plain.ToString()));

        return output;
    }


    /// <returns>最長一致の長さ (0 で一致なし) と、そのキー列・置き換えの文章
    /// (キーの句では文章は null、置き換えの句ではキー列は空)。</returns>
    private (int Length, List<Hotkey> Keys, string? Replacement) LongestMatchAt(string text, int i)
    {
        (int Length, List<Hotkey> Keys, string? Replacement) best = (0, NoKeys, null);
        foreach (var phrase in phrases)
        {
            int matched = Compare(text, i, phrase.Phrase);
            // Because the test is strictly greater, the earliest entry wins ties, so a voice key
            // beats a snippet with the same variant. Cut-off results (-1) never win.
            if (matched > best.Length)
                best = (matched, phrase.Keys, phrase.Replacement);
        }
        return best;
    }

    /// <summary>ここから始まる句が、テキストの末尾で途切れているか (続きを待つ)。</summary>
    private bool IsStartOfPhrase(string text, int i)
    {
        return phrases.Any(p => Compare(text, i, p.Phrase) == -1);
    }

    /// <summary><paramref name="variant"/> と <paramref name="i"/> からの一致長さ。
    /// 句の途中でテキストが尽きたら −1、一致しなければ 0。
    /// 句の途中の空白は読み飛ばす。</summary>
    private static int Compare(string text, int i, string variant)
    {
        int cursor = i;
        foreach (var c in variant)
        {
            // Spaces are skipped only after the first character. 'エン ター' matches 'エンター' with
            // length 5, while a space at i never matches because variants hold no spaces.
            while (cursor > i && cursor < text.Length && IsSpace(text[cursor]))
                cursor++;
            if (cursor >= text.Length)
                return -1;
            if (Normalize(text[cursor]) != c)
                return 0;
            cursor++;
        }

        return cursor - i;
    }

    private static bool IsSpace(char c) => c is ' ' or '\u3000';

    private static bool IsTerminator(char c) => IsSpace(c) || c is '.' or '!' or '?' or '。' or '．' or '！' or '？';

    /// <summary>全角英数字・記号を半角に、英字を小文字に揃える。</summary>
    private static char Normalize(char c)
    {
        // U+FF01 to U+FF5E map onto ASCII by a fixed offset, so 'Ａ' becomes 'A' and then 'a'.
        if (c is >= '\uFF01' and <= '\uFF5E')
            c = (char)(c - 0xFEE0);
        return char.ToLowerInvariant(c);
    }

    public static IReadOnlyList<string> ExpandPhrase(string phrase)
    {
        static string Clean(string text) =>
            new(text.Where(c => !IsSpace(c)).Select(Normalize).ToArray());

        // 読点で区切った句ごとに、括弧で囲んだ部分を省略可能として有無の組み合わせを
        // 展開する。変種は 1 句あたり MaxVariantsPerPhrase までに抑える。
        var result = new List<string>();
        // Each comma-separated part becomes an independent alternative for the same action.
        foreach (var part in phrase.Split(['、', ',', '，'], StringSplitOptions.RemoveEmptyEntries))
        {
            var variants = new List<System.Text.StringBuilder> { new() };
            var chars = part.Replace('（', '(').Replace('）', ')');
            for (int i = 0; i < chars.Length;)
            {
                // A '(' with no later ')' gets close -1 and is kept as an ordinary character.
                int close = chars[i] == '(' ? chars.IndexOf(')', i + 1) : -1;
                if (close > i)
                {
                    string optional = Clean(chars[(i + 1)..close]);
                    // Example: '(お)願い' yields '願い' and 'お願い'. Once doubling would exceed 256
                    // variants, further optional groups are left out of every variant.
                    if (variants.Count * 2 <= MaxVariantsPerPhrase)
                        variants.AddRange([.. variants.Select(v => new System.Text.StringBuilder(v.ToString()).Append(optional))]);
                    i = close + 1;
                }
                else
                {
                    string ch = Clean(chars[i].ToString());
                    foreach (var v in variants)
                        v.Append(ch);
                    i++;
                }
            }
            result.AddRange(variants.Select(v => v.ToString()).Where(v => v.Length > 0));
        }
        return result.Distinct().ToList();
    }
}
