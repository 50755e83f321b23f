namespace MicPen.Transcription;

/// <summary>エンジン・モデルの失敗。メッセージは利用者向け。</summary>
public sealed class TranscriptionException(string userMessage, Exception? inner = null)
    : Exception(userMessage, inner);
