/*
 * Two logic-free enums: three talk-key actions and four talk-key event kinds.
 */
namespace MicPen.Hotkeys;

public enum TalkKeyAction
{
    Pass,
    Swallow,
    Replay,
}

public enum TalkKeyEvent
{
    None,
    Down,
    Up,
    Combined,
}
