/*
 * Decides whether adding a word to the recognition hints helps. It transcribes a sample clip with
 * and without the word, then checks other learned words' clips for losses. Transcription is
 * delegated to the passed-in function, and PracticeBook.Heard judges whether a word came through.
 */
using MicPen.Audio;

namespace MicPen.Core;

/// <summary>
/// 語を直し方に足すかどうかを、手本を書き起こし直して決める
/// </summary>
public static class HintCheck
{
    public enum Verdict { Adopt, StillMissed, AlreadyHeard, OtherWordGotWorse }

    /// <param name="clip">手本</param>
    /// <param name="current">今の直し方</param>
    /// <param name="others">学習済みの語とその手本。語を足したら聞こえなくなるものがあれば採らない</param>
    public static async Task<Verdict> DecideAsync(
        Func<AudioClip, IReadOnlyList<string>, Task<string>> transcribe,
        string word, AudioClip clip, IReadOnlyList<string> current,
        IReadOnlyList<(string Word, AudioClip Clip)> others)
    {
        // The most likely rejection is tested first: if the word is still missed after adding it,
        // nothing else is transcribed.
        var candidate = current.Append(word).ToList();
        if (!PracticeBook.Heard(await transcribe(clip, candidate), word))
        {
            return Verdict.StillMissed;
        }
        // If the word is already heard without the hint, adding it gains nothing.
        if (PracticeBook.Heard(await transcribe(clip, current), word))
        {
            return Verdict.AlreadyHeard;
        }
        // Each other word costs up to two transcriptions, and the first word that gets worse ends
        // the loop.
        foreach (var other in others)
        {
            // 別の手本で聞けているものが足した後はなくなるなら、その語は足さない
            if (PracticeBook.Heard(await transcribe(other.Clip, current), other.Word) &&
                !PracticeBook.Heard(await transcribe(other.Clip, candidate), other.Word))
            {
                return Verdict.OtherWordGotWorse;
            }
        }
        return Verdict.Adopt;
    }
}
