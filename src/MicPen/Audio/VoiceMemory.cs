/*
 * Scores speaker embeddings against a voiceprint whose Samples hold enrolled anchors first and
 * learned embeddings after them. Remember adds to the learned tail in memory only. Flush writes it
 * out when something changed and the stored enrollment is still the same one. current is replaced
 * as a whole record under gate, so Score takes a snapshot and computes outside the lock.
 */
using MicPen.Core;

namespace MicPen.Audio;

/// <summary>
/// 登録した声と、使っているうちに覚えた声で照合する。覚えた声は
/// <see cref="Flush"/> でまとめて保存する。待機の判定、UI、裏のスレッドから同時に使われる。
/// </summary>
public sealed class VoiceMemory(VoiceprintStore store, Voiceprint voiceprint)
{
    /// <summary>覚えておく声の数。超えたら古いものから忘れる。</summary>
    public const int MaxLearned = 100;

    private readonly Lock gate = new();
    /// <summary>
    /// Set once at construction and never reassigned, so ScoreEnrolled reads it without the lock.
    /// </summary>
    private readonly Voiceprint enrolled = voiceprint.WithoutLearned();
    private Voiceprint current = voiceprint;
    private bool changed;

    public int LearnedCount
    {
        get
        {
            lock (gate) return current.LearnedCount;
        }
    }

    /// <summary>覚えた声も含めて照合する。</summary>
    public float Score(float[] embedding)
    {
        Voiceprint voice;
        lock (gate) voice = current;
        return SpeakerVerifier.Score(voice, embedding);
    }

    /// <summary>登録のときの声とだけ照合する。覚えるかどうかはこちらで決め、覚えた声に引きずられないようにする。</summary>
    public float ScoreEnrolled(float[] embedding) => SpeakerVerifier.Score(enrolled, embedding);

    public void Remember(float[] embedding)
    {
        lock (gate)
        {
            var samples = current.Samples ?? [];
            var anchors = samples.Length - current.LearnedCount;
            // Keeps the anchors in front and the newest MaxLearned learned embeddings. With 3
            // anchors and 100 learned, adding one drops the oldest learned embedding, leaving 103
            // in total.
            var learned = samples.Skip(anchors).Append(embedding).TakeLast(MaxLearned);
            current = current with { Samples = [.. samples.Take(anchors), .. learned] };
            changed = true;
        }
    }

    /// <summary>覚えた声が増えていれば保存する。</summary>
    public void Flush()
    {
        Voiceprint voice;
        lock (gate)
        {
            // changed is cleared before saving; if the save throws, it is set again so the next
            // Flush retries.
            if (!changed) return;
            voice = current;
            changed = false;
        }
        // 登録した声が消されたか登録し直されたあとなら、前の声を書き戻さない
        if (store.Load()?.EnrolledAt != voice.EnrolledAt)
        {
            Log.Info("登録した声が変わっていたので、覚えた声は保存しません");
            return;
        }
        try
        {
            store.Save(voice, $"覚えた声を保存しました（{voice.LearnedCount} 件）");
        }
        catch (Exception e)
        {
            lock (gate) changed = true;
            Log.Warn("覚えた声を保存できませんでした", e);
        }
    }
}
