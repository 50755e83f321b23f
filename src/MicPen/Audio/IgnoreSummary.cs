namespace MicPen.Audio;

/// <summary>発言を無視したときの要約。理由、終わり方、長さ、照合の回数と最高の一致度。</summary>
public readonly record struct IgnoreSummary(
    IgnoreReason Reason, IgnoreExit Exit, int Ms, int SpeechMs, int Checks, float? BestScore);
