using MicPen.Hotkeys;

namespace MicPen.Transcription;

/// <param name="Keys">非 null なら Text は空で、そのホットキーを送る。</param>
/// <param name="Fixed">スニペット (置き換え発話) の文章なら true。</param>
public readonly record struct TypedPiece(string Text, Hotkey? Keys, bool Fixed = false)
{
    /// <summary>
    /// Plain text with no keys and Fixed false.
    /// </summary>
    public static TypedPiece Of(string text) => new(text, null);
    /// <summary>スニペット (置き換え発話の文章) を打つ欠片。</summary>
    public static TypedPiece Snippet(string text) => new(text, null, Fixed: true);
    /// <summary>
    /// Text stays empty so the piece types nothing besides the keys.
    /// </summary>
    public static TypedPiece Press(Hotkey keys) => new("", keys);
}
