namespace MicPen.Transcription;

/// <summary>
/// 音声 1 回ぶんの書き起こし結果。
/// <c>RawText</c> は素の認識結果、<c>InsertedText</c> は入力欄へ入れた文字列。
/// <c>SpokenText</c> があれば、それを話した内容として使う。
/// <c>SentAudioSeconds</c> は送った音の長さ。
/// </summary>
public sealed record LiveResult(string? Failure, string RawText, string InsertedText,
    nint Target, double SentAudioSeconds, string? SpokenText = null)
{
    public bool HasText => RawText.Trim().Length > 0;

    public string Spoken => SpokenText ?? InsertedText;
}
