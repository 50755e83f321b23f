/*
 * Names four application states and three notice severities; holds no logic.
 */
namespace MicPen;

public enum AppState
{
    Idle,
    Listening,
    Recording,
    Transcribing,
}

public enum NoticeKind
{
    Info,
    Warning,
    Error,
}
