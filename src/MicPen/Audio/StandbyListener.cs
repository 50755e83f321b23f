/*
 * Feeds audio chunks, counted at 16000 samples per second, through a four-phase state machine:
 * Waiting, Checking, Active and Ignoring. While waiting it keeps a short pre-roll; the first
 * speech chunk moves that pre-roll into a segment, which grows until Decide scores it and then
 * accepts, defers for more speech, returns to waiting or starts ignoring. While active, chunks
 * stream out through Audio, and Reverify rescores recent speech so a run of low scores switches to
 * ignoring. While ignoring, RecheckIgnored rescores recent speech and can hand over straight to
 * active. Every event fires synchronously inside Process, Stop or Ignore, after the phase has
 * already changed.
 */
namespace MicPen.Audio;

/// <summary>
/// 待機中に音を聞き、声を拾うと誰の声かを確かめる聞き方。
/// 合えば使用中になり、声が止まるまで音を送る。合わない声のあいだは無視する。
/// 使用中も声を調べ直し、別の人に替わったと見れば無視へ移る。
/// </summary>
public sealed class StandbyListener
{
    /// <summary>
    /// Called once per chunk; its speech or silence answer drives every timer and phase change.
    /// </summary>
    private SpeechDetector detector;
    /// <summary>
    /// Scores concatenated samples; the result's Unclear flag and optional Score decide every
    /// acceptance.
    /// </summary>
    private SpeakerScorer scorer;
    /// <summary>
    /// A clear check with no Score passes Passes, while a scored one must reach this value.
    /// </summary>
    private float threshold;

    // 声が止まった時、これだけの長さの声がなければ、その場では調べない。
    public int MinVerifyMs { get; init; } = 400;

    // 使用中、声が止まってからこの長さで終える。
    public int StopAfterSilenceMs { get; init; } = DefaultStopAfterSilenceMs;
    public const int DefaultStopAfterSilenceMs = 2000;

    // 無視中、声がこの長さ止まれば無視を終える。
    public int IgnoreUntilSilenceMs { get; init; } = 1000;
    // つけてから、誰であるか調べ直すまで、声が続く長さ。
    public int ReverifyEveryMs { get; init; } = 3000;
    // 調べ直す時、この長さまでの直近の声だけを使う。
    public int ReverifyWindowMs { get; init; } = DefaultStopAfterSilenceMs;
    // 合わない結果が、この回数、間をあけずに続いたら、違う人が話していると考える。
    public int ReverifyMisses { get; init; } = 2;
    // 使用中がこの長さ続けば、ひとりでに終える。
    public int MaxActiveMs { get; init; } = DefaultMaxActiveMs;
    public const int DefaultMaxActiveMs = 120000;
    // 無視中、最初のうちはこの長さの声ごとに調べ直す。
    public int IgnoreRecheckEveryMs { get; init; } = 1000;
    // 無視中に調べ直す時、直近のこの長さまでの声を使う。
    public int IgnoreRecheckWindowMs { get; init; } = DefaultStopAfterSilenceMs;
    // 無視中の最初のこの回数の調べは、IgnoreRecheckEveryMsごとに行う。
    public int IgnoreRecheckFastChecks { get; init; } = 10;
    // それ以降は、この長さの声ごとに調べ直す。
    public int IgnoreRecheckSlowEveryMs { get; init; } = DefaultStopAfterSilenceMs;
    // 無視中は、閾値より、これだけ高くないと、自分の声とは認めない。
    public float IgnoreAcceptMargin { get; init; } = 0.1f;
    // 無視を終えて送る時、声のない間がこの長さ以上続いたところを、話し始めの切れ目とみなす。
    public int IgnoreHandoverGapMs { get; init; } = 150;
    // 切れ目のあとに、この長さ以上の声がある時だけ、そこから送る。
    public int IgnoreHandoverMinSpeechMs { get; init; } = 500;
    // 切れ目の声のない間のうち、話し始めの直前のこの長さまでは、送る音に残す。
    public int IgnoreHandoverKeepGapMs { get; init; } = 200;

    // これより低くても、閾値に近ければ、声を足して調べ直す。
    public const float NearMargin = 0.15f;

    /// <summary>
    /// Pre-roll chunks, trimmed by Remember so that dropping the oldest would leave less than
    /// PreRollMs.
    /// </summary>
    private readonly Queue<short[]> recent = new();
    /// <summary>
    /// Chunks gathered while checking, starting with the pre-roll, and flattened by Decide.
    /// </summary>
    private readonly List<short[]> segment = new();
    /// <summary>
    /// Running sample count of recent, so trimming never has to re-sum the queue.
    /// </summary>
    private int recentSamples;
    private int speechMs;
    /// <summary>
    /// Length of the current silent run; only a speech chunk resets it, so it carries across phase
    /// changes.
    /// </summary>
    private int silentMs;
    private int activeMs;
    /// <summary>
    /// Speech since the last reverify; reaching ReverifyEveryMs triggers the next one.
    /// </summary>
    private int reverifySpeechMs;
    /// <summary>
    /// Set after a Deferred result; it raises the target to RecheckMs and makes the next Decide
    /// final.
    /// </summary>
    private bool rechecking;
    // 使用中のあいだ、話しているかどうかといっしょに記録し続ける声。
    // 調べ直す時に使う。
    private readonly RecentVoice activeRecent = new();
    /// <summary>
    /// Consecutive below-threshold reverify results; a passing score clears it, while unclear or
    /// unscored results leave it as it is.
    /// </summary>
    private readonly List<SpeakerCheck> misses = new();
    // 無視中のあいだに、話しているかどうかといっしょに記録し続ける声。
    // 直近の声だけが再確認に使われ、古い声は窓を越えた時点で捨てられる。
    private readonly RecentVoice ignoreRecent = new();
    private IgnoreReason ignoreReason;
    private int ignoreMs;
    private int ignoreSpeechMs;
    private int ignoreCheckSpeechMs;
    private int ignoreChecks;
    private float? ignoreBestScore;

    public StandbyListener(SpeechDetector detector, SpeakerScorer scorer, float threshold)
    {
        this.detector = detector;
        this.scorer = scorer;
        this.threshold = threshold;
    }

    // 声を拾う前の音を、この長さまで覚えておき、調べる声の頭に足す。
    public int PreRollMs { get; init; } = 800;

    // 誰の声か調べる長さ。
    public int VerifyMs { get; init; } = 1000;

    // 先の調べで決めきれなかった時、この長さまで声を足して調べ直す。
    public int RecheckMs { get; init; } = DefaultStopAfterSilenceMs;

    public StandbyPhase Phase { get; private set; } = StandbyPhase.Waiting;

    // 声を拾って、誰の声か調べ始めた時。
    public event Action? SpeechStarted;

    // 誰の声か調べた結果。受けた声を送り、話していることは続いているかもしれない。
    public event Action<IReadOnlyList<short[]>, SpeakerCheck>? Accepted;

    // 使用中に受けた音ひとまとまりずつ。
    public event Action<short[]>? Audio;

    // 使用中が終わった時。
    public event Action? Ended;

    // 調べた声が合わなかった時。
    public event Action<SpeakerCheck>? Rejected;

    // 合わなかったが閾値に近い時。RecheckMsまで声を足して調べ直す。
    public event Action<SpeakerCheck>? Deferred;

    public event Action<AbandonReason, int>? Abandoned;

    public event Action<SpeakerCheck>? Reverified;

    public event Action<IReadOnlyList<SpeakerCheck>>? VoiceChanged;

    public event Action? LimitReached;

    public event Action<IgnoreReason>? IgnoreStarted;

    public event Action<IgnoreSummary>? IgnoreEnded;

    /// <summary>
    /// Classifies each chunk, updates the speech and silence timers, then runs the current phase's
    /// step.
    /// </summary>
    public void Process(ReadOnlySpan<short> samples)
    {
        // An empty chunk passes no time and changes nothing.
        if (samples.IsEmpty) return;
        // The span cannot be stored, so it is copied into an array that the queues keep.
        var buffer = samples.ToArray();
        // Integer division truncates: 320 samples give 20 ms, while 100 samples give 6 ms.
        var ms = buffer.Length * 1000 / 16000;
        var isSpeech = detector(samples);
        if (isSpeech)
        {
            // 調べている最中だけ数える。
            speechMs += Phase == StandbyPhase.Checking ? ms : 0;
            silentMs = 0;
        }
        else silentMs += ms;

        switch (Phase)
        {
            case StandbyPhase.Waiting:
                // Remembered before the speech test, so the triggering chunk ends up in the
                // segment.
                Remember(buffer);
                if (!isSpeech) return;
                segment.Clear();
                segment.AddRange(recent);
                // Cleared so that this pre-roll is not sent again later.
                ClearRecent();
                // 調べ始める時点で受けた声の分から数える。
                speechMs = ms;
                rechecking = false;
                Phase = StandbyPhase.Checking;
                SpeechStarted?.Invoke();
                break;
            case StandbyPhase.Checking:
                segment.Add(buffer);
                // 声が止まっても、MinVerifyMsだけ声があれば、そこで決める。
                var last = silentMs >= 600 && speechMs >= MinVerifyMs;
                if (speechMs >= (rechecking ? RecheckMs : VerifyMs) || last)
                {
                    // A recheck or a silence-triggered decision is final and cannot be deferred
                    // again.
                    Decide(rechecking || last, last);
                }
                else if (silentMs >= 800)
                {
                    // 話しかけたようには見えないので、聞いたことは持ち越さない。
                    segment.Clear();
                    // Reached only while speechMs is below MinVerifyMs, since enough speech would
                    // already have set last at 600 ms.
                    Phase = StandbyPhase.Waiting;
                    Abandoned?.Invoke(AbandonReason.TooShort, speechMs);
                }
                break;
            case StandbyPhase.Active:
                // Sent before the silence test, so the chunk that ends the session is still
                // delivered.
                Audio?.Invoke(buffer);
                if (silentMs >= StopAfterSilenceMs) { Finish(); break; }
                activeMs += ms;
                activeRecent.Add(buffer, isSpeech, ms, ReverifyWindowMs);
                if (isSpeech) reverifySpeechMs += ms;
                // Returns true only when the session has just switched to ignoring, which skips
                // the length limit.
                if (reverifySpeechMs >= ReverifyEveryMs && Reverify()) break;
                // activeMs counts every chunk, silent or not; the default of 120000 is two
                // minutes.
                if (activeMs >= MaxActiveMs)
                {
                    // 使用中が長すぎる時は、ひとりでに終える。
                    Phase = StandbyPhase.Waiting;
                    LimitReached?.Invoke();
                    Ended?.Invoke();
                }
                break;
            case StandbyPhase.Ignoring:
                // 無視中も声を覚えておき、声が止まれば無視を終える。
                ignoreMs += ms;
                if (isSpeech) { ignoreSpeechMs += ms; ignoreCheckSpeechMs += ms; }
                // Keeps the pre-roll filling, so Waiting resumes with the most recent audio.
                Remember(buffer);
                if (silentMs >= IgnoreUntilSilenceMs)
                {
                    var summary = EndIgnoring(IgnoreExit.Silence);
                    Phase = StandbyPhase.Waiting;
                    IgnoreEnded?.Invoke(summary);
                }
                else if (ignoreReason != IgnoreReason.NotTyping)
                {
                    // Runs only when the ignoring came from a check; Ignore() sets NotTyping,
                    // which simply waits for silence.
                    ignoreRecent.Add(buffer, isSpeech, ms, IgnoreRecheckWindowMs);
                    // 最初のうちは短い間隔で、それ以降は長い間隔で調べ直す。
                    var every = ignoreChecks < IgnoreRecheckFastChecks ? IgnoreRecheckEveryMs : IgnoreRecheckSlowEveryMs;
                    // With the defaults, the first 10 checks come every 1000 ms of speech and
                    // later ones every 2000 ms.
                    if (ignoreCheckSpeechMs >= every) RecheckIgnored();
                }
                break;
        }
    }

    /// <summary>
    /// With a threshold of 0.5, a clear score of 0.49 fails and 0.5 passes.
    /// </summary>
    private bool Passes(SpeakerCheck check)
        => !check.Unclear && (check.Score is not { } score || score >= threshold);

    // 集めた声が誰のものか調べる。合えば使用中へ移り、閾値に近ければ声を足して調べ直し、
    // 合わなければ待機か無視へ移る。
    // lastは、これ以上声を足さずに決める時。quietは、声が止まって決める時。
    private void Decide(bool last, bool quiet)
    {
        var samples = segment.SelectMany(b => b).ToArray();
        var check = scorer(samples);
        if (Passes(check))
        {
            // Copied because the segment is cleared before handlers run.
            var accepted = segment.ToList();
            segment.Clear();
            ResetActive();
            Phase = StandbyPhase.Active;
            Accepted?.Invoke(accepted, check);
            // A handler may already have called Stop or Ignore, so the phase is tested again
            // before ending on prior silence.
            if (Phase == StandbyPhase.Active && silentMs >= StopAfterSilenceMs) Finish();
            return;
        }
        // Near enough: unclear, or at least threshold minus NearMargin; with a threshold of 0.5,
        // 0.36 is kept and 0.34 is not.
        var keep = check.Unclear || (check.Score is { } score && score >= threshold - NearMargin);
        // The segment stays, so checking keeps collecting up to RecheckMs before deciding again.
        if (!last && keep) { rechecking = true; Deferred?.Invoke(check); return; }
        segment.Clear();
        // A close or unclear result whose speaker has stopped returns to waiting; a clear miss, or
        // a final close result while speech continues, starts ignoring.
        if (quiet && keep)
        {
            Phase = StandbyPhase.Waiting;
            if (check.Unclear) Abandoned?.Invoke(AbandonReason.Unclear, speechMs);
            else Rejected?.Invoke(check);
        }
        else
        {
            StartIgnoring(check.Unclear ? IgnoreReason.Unclear : IgnoreReason.NotOwnVoice);
            if (check.Unclear) Abandoned?.Invoke(AbandonReason.Unclear, speechMs);
            else Rejected?.Invoke(check);
        }
    }

    // 使用中、直近の声を調べ直し、合わないのが続いたら使用中をやめて無視へ切り替える。
    private bool Reverify()
    {
        reverifySpeechMs = 0;
        var check = scorer(activeRecent.Samples());
        // Unclear or unscored results neither add to nor clear the run of misses.
        if (!check.Unclear && check.Score is { } score)
        {
            if (score < threshold) misses.Add(check);
            else misses.Clear();
        }
        Reverified?.Invoke(check);
        if (misses.Count < ReverifyMisses) return false;
        // Copied before ResetActive clears the list.
        var changed = misses.ToList();
        ResetActive();
        StartIgnoring(IgnoreReason.VoiceChanged);
        VoiceChanged?.Invoke(changed);
        // Ended follows VoiceChanged, and the phase is already Ignoring.
        Ended?.Invoke();
        return true;
    }

    // 無視中、直近の声が自分のものに戻ったかを調べる。戻っていれば、
    // 話し始めの切れ目から声を送り、使用中へ移る。
    private void RecheckIgnored()
    {
        ignoreCheckSpeechMs = 0;
        ignoreChecks++;
        var check = scorer(ignoreRecent.Samples());
        // Tracks the best clear score for the summary, whether or not it is accepted.
        if (!check.Unclear && check.Score is { } score
            && (ignoreBestScore is not { } best || score > best))
        {
            ignoreBestScore = score;
        }
        // Needs threshold plus IgnoreAcceptMargin; with 0.5 and 0.1, 0.55 keeps ignoring and 0.65
        // hands over.
        if (check.Unclear || (check.Score is { } current && current < threshold + IgnoreAcceptMargin)) return;
        // Read before EndIgnoring clears ignoreRecent.
        var buffers = ignoreRecent.BuffersSinceLastGap(IgnoreHandoverGapMs, IgnoreHandoverMinSpeechMs, IgnoreHandoverKeepGapMs);
        var summary = EndIgnoring(IgnoreExit.OwnVoice);
        // The pre-roll is dropped because the handed-over buffers take its place.
        ClearRecent();
        segment.Clear();
        ResetActive();
        Phase = StandbyPhase.Active;
        IgnoreEnded?.Invoke(summary);
        // Handover raises Accepted with recent buffers rather than with a segment, and no Ended
        // comes from ignoring.
        Accepted?.Invoke(buffers, check);
    }

    private void StartIgnoring(IgnoreReason reason)
    {
        Phase = StandbyPhase.Ignoring;
        ignoreReason = reason;
        ignoreRecent.Clear();
        ignoreMs = 0;
        ignoreSpeechMs = 0;
        ignoreCheckSpeechMs = 0;
        ignoreChecks = 0;
        ignoreBestScore = null;
        IgnoreStarted?.Invoke(reason);
    }

    /// <summary>
    /// Snapshots the counters before clearing the buffered voice.
    /// </summary>
    private IgnoreSummary EndIgnoring(IgnoreExit exit)
    {
        var summary = new IgnoreSummary(ignoreReason, exit, ignoreMs, ignoreSpeechMs, ignoreChecks, ignoreBestScore);
        ignoreRecent.Clear();
        return summary;
    }

    private void ResetActive()
    {
        activeRecent.Clear();
        activeMs = 0;
        reverifySpeechMs = 0;
        misses.Clear();
    }

    // 無視を始める。声が止まるまで、誰の声かを調べることはしない。
    public void Ignore() { segment.Clear(); StartIgnoring(IgnoreReason.NotTyping); }

    /// <summary>
    /// Raises the event that matches the current phase, then returns to Waiting with every buffer
    /// cleared.
    /// </summary>
    public void Stop()
    {
        if (Phase == StandbyPhase.Active) Ended?.Invoke();
        else if (Phase == StandbyPhase.Checking) Abandoned?.Invoke(AbandonReason.Stopped, speechMs);
        else if (Phase == StandbyPhase.Ignoring) IgnoreEnded?.Invoke(EndIgnoring(IgnoreExit.Stopped));
        Phase = StandbyPhase.Waiting;
        rechecking = false;
        segment.Clear();
        ClearRecent();
        ResetActive();
    }

    private void Finish()
    {
        Phase = StandbyPhase.Waiting;
        Ended?.Invoke();
    }

    // 声を拾う前の音を、PreRollMsの長さまで覚えておく。
    private void Remember(short[] buffer)
    {
        recent.Enqueue(buffer);
        recentSamples += buffer.Length;
        // Holds at 800 ms and 320-sample chunks: 41 chunks make 13120 samples, the oldest is
        // dropped, and 40 chunks of 12800 remain.
        while (recent.Count > 1 && (recentSamples - recent.Peek().Length) * 1000 >= PreRollMs * 16000)
            recentSamples -= recent.Dequeue().Length;
    }

    private void ClearRecent()
    {
        recent.Clear();
        recentSamples = 0;
    }

    // 直近の音を、話しているかどうかといっしょに覚えておく箱。
    // 声の長さが窓を越えるか、全体が窓の3倍を越えたら、古いものから捨てる。
    private sealed class RecentVoice
    {
        private readonly Queue<(short[] Buffer, bool Speech, int Ms)> items = new();
        private int totalMs;
        private int speechMs;

        public void Add(short[] buffer, bool speech, int ms, int windowMs)
        {
            items.Enqueue((buffer, speech, ms));
            totalMs += ms;
            if (speech) speechMs += ms;
            while (items.Count > 1)
            {
                var (_, oldSpeech, oldMs) = items.Peek();
                // Drops the oldest while the speech left without it still reaches the window, or
                // the total exceeds three windows; with a window of 2000 it keeps 2000 ms of
                // speech and up to 6000 ms overall.
                if (speechMs - (oldSpeech ? oldMs : 0) < windowMs && totalMs <= windowMs * 3) break;
                items.Dequeue();
                totalMs -= oldMs;
                if (oldSpeech) speechMs -= oldMs;
            }
        }

        /// <summary>
        /// Concatenates the chunks from oldest to newest.
        /// </summary>
        public short[] Samples() => items.SelectMany(i => i.Buffer).ToArray();

        // 最後の、声のない間がgapMs以上続き、そのあとにminSpeechMs以上の声がある切れ目を探し、
        // そこから先の音を返す。切れ目の声のない間は、直前のkeepGapMsまで残す。
        // 切れ目がなければ、覚えている音をすべて返す。
        public List<short[]> BuffersSinceLastGap(int gapMs, int minSpeechMs, int keepGapMs)
        {
            var all = items.ToArray();
            var speech = 0;
            var i = all.Length - 1;
            // Walks backward from the newest chunk, adding up the speech that follows each silent
            // run.
            while (i >= 0)
            {
                if (all[i].Speech)
                {
                    speech += all[i].Ms;
                    i--;
                    continue;
                }
                var gapEnd = i;
                var gap = 0;
                for (; i >= 0 && !all[i].Speech; i--) gap += all[i].Ms;
                // The silent run must have audio before it, and speech is not reset after a gap
                // that is too short.
                if (i >= 0 && gap >= gapMs && speech >= minSpeechMs)
                {
                    var start = gapEnd + 1;
                    var kept = 0;
                    // Extends the start back into the gap without crossing into earlier audio;
                    // with 20 ms chunks and keepGapMs 200, up to 10 silent chunks stay.
                    while (start - 1 > i && kept + all[start - 1].Ms <= keepGapMs)
                    {
                        start--;
                        kept += all[start].Ms;
                    }
                    return all[start..].Select(x => x.Buffer).ToList();
                }
            }
            // No qualifying gap, so everything held is returned.
            return all.Select(x => x.Buffer).ToList();
        }

        public void Clear()
        {
            items.Clear();
            totalMs = 0;
            speechMs = 0;
        }
    }
}
