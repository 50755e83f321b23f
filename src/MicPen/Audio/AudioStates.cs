/*
 * Plain enums naming abandon, auto-stop, ignore-exit and ignore reasons, plus four standby phases;
 * none carries logic.
 */
namespace MicPen.Audio;

public enum AbandonReason
{
    TooShort,
    Unclear,
    Stopped,
}

public enum AutoStopReason
{
    None,
    Silence,
    NoSpeech,
    NoSound,
}

public enum IgnoreExit
{
    Silence,
    OwnVoice,
    Stopped,
}

public enum IgnoreReason
{
    NotOwnVoice,
    VoiceChanged,
    Unclear,
    NotTyping,
}

public enum StandbyPhase
{
    Waiting,
    Checking,
    Active,
    Ignoring,
}
