namespace MicPen.Transcription;

/// <param name="Prompt">認識の初期プロンプトに渡す固有名詞・専門語など。</param>
/// <param name="Keywords">認識で優先する語。</param>
public sealed record TranscriptionContext(
    string Language,
    string? Prompt,
    IReadOnlyList<string> Keywords);
