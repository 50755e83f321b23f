using MicPen.Hotkeys;

namespace MicPen.Transcription;

/// <summary>
/// How a streaming text session hands its results to something that can show or
/// type them live.
/// </summary>
public interface ILiveTextOutput
{
    /// <summary>
    /// Settles where this session's output will go. Returns that target's handle
    /// (0 where there is none).
    /// </summary>
    Task<nint> PrepareTargetAsync();

    /// <summary>Brings the output up to date with everything heard so far.</summary>
    Task StreamAsync(string text);

    /// <summary>
    /// A talk key pressed during the session, sent in the same stream as the dictated
    /// characters.
    /// </summary>
    Task PressKeysAsync(Hotkey keys);

    /// <summary>The transcript is complete.</summary>
    Task EndStreamAsync();
}
