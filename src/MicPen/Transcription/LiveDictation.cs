/*
 * Turns one utterance of streamed audio into text typed through ILiveTextOutput. AppendAudio
 * forwards audio to the realtime session under the gate lock. At each SpeechGate boundary the
 * session is committed, and in batch mode the buffered samples are cut into a segment that is
 * transcribed in the background. Text enters a single-reader channel in one of two forms:
 * completed realtime items, released in item order, or batch transcription tasks. ConsumeAsync
 * drains the channel one segment at a time through filler removal or post-processing, voice-key
 * detection, optional restyling and typing. FinishAsync closes input, flushes what remains, writes
 * an end marker and waits for the consumer; after it starts, AppendAudio is ignored.
 */
using System.Text;
using System.Threading.Channels;
using MicPen.Audio;
using MicPen.Core;

namespace MicPen.Transcription;

/// <summary>
/// 声の区切り 1 つ分の入力。聞きながらリアルタイム変換で文字にし、入力先へ順に打ち込む。
/// 口調を書き換えるときは、短い区切りごとにまとめて文字にしてから書き換えて打ち、
/// リアルタイム変換の文字は下書きとして見せるだけにする。
/// UI スレッドで作る。イベントは UI スレッドで起こす。
/// </summary>
public sealed class LiveDictation : IAsyncDisposable
{
    /// <summary>録音を止めてから、リアルタイム変換の残りの文字を待つ最長の時間</summary>
    private static readonly TimeSpan FinishTimeout = TimeSpan.FromSeconds(10);

    private readonly ILiveTextOutput output;
    private readonly VoiceKeyDetector keys;
    private readonly SynchronizationContext? ui;
    /// <summary>
    /// Used only in realtime mode; in batch mode TextPostProcessor cleans the text instead.
    /// </summary>
    private readonly FillerFilter fillers = new();
    // 話の切れ目で commit し、切れ目がないまま長く続いたときも区切る。
    private readonly SpeechGate boundaries = new();
    /// <summary>
    /// Guards items, pendingAudio, session, the flags and the preview. These are touched from
    /// AppendAudio, the session event handlers and the consumer.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Only ConsumeAsync reads the channel, so segments are typed strictly one after another, in
    /// the order they were written.
    /// </summary>
    private readonly Channel<Segment> segments = Channel.CreateUnbounded<Segment>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource stop = new();
    /// <summary>リアルタイム変換の区切り（item）。最初に届いた順</summary>
    private readonly List<Item> items = [];
    /// <summary>まとめて変換するときの、いまの区切りの音</summary>
    private readonly List<short> pendingAudio = [];
    /// <summary>
    /// raw holds transcribed text before cleanup, spoken holds it after filler removal or
    /// post-processing, and inserted holds what was actually typed after restyling. All three go
    /// into LiveResult.
    /// </summary>
    private readonly StringBuilder raw = new();
    private readonly StringBuilder inserted = new();
    private readonly StringBuilder spoken = new();

    private RealtimeTranscriptionSession? session;
    /// <summary>
    /// Non-null means batch mode; most methods branch on this to pick their path.
    /// </summary>
    private Func<AudioClip, CancellationToken, Task<string>>? transcribeSegment;
    private Task consumer = Task.CompletedTask;
    /// <summary>
    /// Caches the first FinishAsync run, so later calls share it and DisposeAsync can tell whether
    /// finishing began.
    /// </summary>
    private Task<LiveResult>? finishing;
    /// <summary>もう音を受け取らない</summary>
    private bool closed;
    /// <summary>リアルタイム変換の残りを打つ列に入れ終えた（あとから届いた文字は使わない）</summary>
    private bool flushed;
    /// <summary>打つ列に入れたリアルタイム変換の区切りの数</summary>
    private int released;
    /// <summary>打ち終えた、まとめて変換した区切りの数（下書きから外す）</summary>
    private int typedSegments;
    private string preview = "";
    private bool previewClosed;
    /// <summary>
    /// Set before PrepareTargetAsync is awaited, so the target is prepared at most once and
    /// EndStreamAsync runs only when preparation was started.
    /// </summary>
    private bool targetReady;
    private nint target;
    private volatile string? failure;
    private volatile bool cancelled;
    private volatile bool usesServerKey;

    public LiveDictation(ILiveTextOutput output, VoiceKeyDetector keys)
    {
        this.output = output;
        this.keys = keys;
        // When there is no context, Post runs handlers at once on the raising thread.
        ui = SynchronizationContext.Current;
    }

    /// <summary>打つ前に文を書き換える（口調）。書き換えられないときは話したとおりに打つ</summary>
    public Func<string, CancellationToken, Task<string>>? Restyle { get; init; }

    /// <summary>文字にできなかった理由（利用者向け）。失敗していなければ null</summary>
    public string? Failure => failure;

    public bool Cancelled => cancelled;

    /// <summary>サーバーからもらった鍵でリアルタイム変換につないだか（使った時間をサーバーに知らせる）</summary>
    public bool UsesServerKey => usesServerKey;

    /// <summary>リアルタイム変換に送った音の長さ</summary>
    public double SentAudioSeconds => session?.SentSeconds ?? 0;

    /// <summary>文字にできなかったとき（UI スレッド）</summary>
    public event Action<string>? Failed;

    /// <summary>まだ打っていない下書き。空なら下書きを消す（UI スレッド）</summary>
    public event Action<string>? PreviewChanged;

    /// <summary>聞きながら文字にして、区切りごとに打つ</summary>
    public void Start(Func<CancellationToken, Task<string>> getKey, RealtimeOptions options)
    {
        Connect(getKey, options);
    }

    /// <summary>
    /// 区切りごとに <paramref name="transcribeSegment"/> でまとめて文字にし、書き換えてから打つ。
    /// リアルタイム変換の文字は下書きに出すだけ。
    /// </summary>
    public void StartBatch(Func<AudioClip, CancellationToken, Task<string>> transcribeSegment,
        Func<CancellationToken, Task<string>> getKey, RealtimeOptions options)
    {
        this.transcribeSegment = transcribeSegment;
        Connect(getKey, options);
    }

    private void Connect(Func<CancellationToken, Task<string>> getKey, RealtimeOptions options)
    {
        var started = RealtimeTranscriptionSession.Start(async cancellationToken =>
        {
            var key = await getKey(cancellationToken);
            // Set only once a key was obtained; if getKey throws, it stays false.
            usesServerKey = true;
            return key;
        }, options);
        started.Delta += OnDelta;
        started.Completed += OnCompleted;
        started.Failed += OnSessionFailed;
        lock (gate)
        {
            session = started;
        }

        // つなぐ前に失敗していたら、ここで拾う
        if (started.Failure is { } early)
        {
            OnSessionFailed(early);
        }

        consumer = ConsumeAsync();
    }

    /// <summary>16 kHz の音を送る（録音や判定のスレッドから。止めたあとは何もしない）</summary>
    public void AppendAudio(ReadOnlySpan<short> samples)
    {
        if (samples.IsEmpty)
        {
            return;
        }

        lock (gate)
        {
            // Audio is dropped after FinishAsync or Cancel, and before a session exists.
            if (closed || cancelled || session is null)
            {
                return;
            }

            session.AppendAudio(samples);
            if (transcribeSegment is not null)
            {
                pendingAudio.AddRange(samples);
            }

            // Process returns true at a speech boundary. Only then is the realtime item committed
            // and, in batch mode, the buffered audio cut.
            if (!boundaries.Process(samples))
            {
                return;
            }

            session.Commit();
            if (transcribeSegment is not null)
            {
                CutSegment();
            }
        }
    }

    /// <summary>ためた音を 1 つの区切りとして、まとめて変換に回す（gate の中で呼ぶ）</summary>
    private void CutSegment()
    {
        // The clip gets a new array, so clearing the buffer does not touch the running
        // transcription. The stop token is passed along so Cancel can end it.
        var clip = new AudioClip([.. pendingAudio]);
        pendingAudio.Clear();
        var transcribe = transcribeSegment!;
        var token = stop.Token;
        // 黙っていただけの音は送らない（空の区切りにして、打った区切りの数を下書きと揃える）
        var transcript = clip.IsProbablySilent() ? Task.FromResult("") : Task.Run(() => transcribe(clip, token));
        segments.Writer.TryWrite(new Segment(null, transcript, false));
    }

    private void OnDelta(string itemId, string delta)
    {
        lock (gate)
        {
            // After flushing, late deltas and completions are ignored; in realtime mode every item
            // was already queued by then.
            if (flushed)
            {
                return;
            }

            // Items are created in first-arrival order, which is also the order they are typed in.
            ItemOf(itemId).Draft += delta;
            if (transcribeSegment is not null)
            {
                ShowPreview();
            }
        }
    }

    private void OnCompleted(string itemId, string transcript)
    {
        lock (gate)
        {
            if (flushed)
            {
                return;
            }

            ItemOf(itemId).Text = transcript;
            if (transcribeSegment is not null)
            {
                ShowPreview();
                return;
            }

            // 区切りの完了は前後して届くことがあるので、先の区切りから順に打つ
            while (released < items.Count && items[released].Text is { } text)
            {
                segments.Writer.TryWrite(new Segment(text, null, false));
                released++;
            }
        }
    }

    private void OnSessionFailed(string message)
    {
        // In batch mode a session failure costs only the preview; Failure stays null.
        if (transcribeSegment is not null)
        {
            // 下書きが出ないだけで、打つ文字はまとめて変換する
            Log.Info("下書きのリアルタイム変換が使えません: " + message);
            ClearPreview();
            return;
        }

        Fail(message);
    }

    private Item ItemOf(string itemId)
    {
        var item = items.Find(i => i.Id == itemId);
        if (item is null)
        {
            item = new Item(itemId);
            items.Add(item);
        }

        return item;
    }

    /// <summary>打っていない区切りの文字を下書きに出す（gate の中で呼ぶ）</summary>
    private void ShowPreview()
    {
        if (previewClosed)
        {
            return;
        }

        // Each untyped item contributes its final text when complete, otherwise its draft. With
        // three items and typedSegments at 1, items 2 and 3 are shown.
        var text = string.Concat(items.Skip(typedSegments).Select(i => i.Text ?? i.Draft)).Trim();
        if (text == preview)
        {
            return;
        }

        preview = text;
        Post(() => PreviewChanged?.Invoke(text));
    }

    private void ClearPreview()
    {
        lock (gate)
        {
            // Set even when nothing is shown, so later ShowPreview calls cannot bring the preview
            // back.
            previewClosed = true;
            if (preview.Length == 0)
            {
                return;
            }

            preview = "";
            Post(() => PreviewChanged?.Invoke(""));
        }
    }

    private void Fail(string message)
    {
        lock (gate)
        {
            if (failure is not null)
            {
                return;
            }

            failure = message;
        }

        // 止めた入力は知らせない
        if (!cancelled)
        {
            Post(() => Failed?.Invoke(message));
        }
    }

    private void Post(Action action)
    {
        if (ui is null)
        {
            action();
        }
        else
        {
            ui.Post(_ => action(), null);
        }
    }

    /// <summary>1 つずつ順に打つ（作ったスレッドで動く）</summary>
    private async Task ConsumeAsync()
    {
        try
        {
            await foreach (var segment in segments.Reader.ReadAllAsync())
            {
                foreach (var piece in await PiecesOfAsync(segment))
                {
                    // break only ends this segment's pieces. The outer loop keeps draining, so
                    // later segments still run PiecesOfAsync but type nothing.
                    if (cancelled)
                    {
                        break;
                    }

                    await TypeAsync(piece);
                }

                // Only batch segments are counted, matching the items skipped in ShowPreview.
                if (segment.Transcript is not null)
                {
                    lock (gate)
                    {
                        typedSegments++;
                        ShowPreview();
                    }
                }
            }
        }
        finally
        {
            if (targetReady)
            {
                await output.EndStreamAsync();
            }
        }
    }

    private async Task<List<TypedPiece>> PiecesOfAsync(Segment segment)
    {
        if (segment.End)
        {
            // The true flag marks the final call to each filter, and whatever they return now is
            // appended and typed. In batch mode there is no filler filter to finish.
            var rest = transcribeSegment is null ? fillers.Push("", true) : "";
            spoken.Append(rest);
            return keys.Push(rest, true);
        }

        if (segment.Transcript is { } transcript)
        {
            string text;
            try
            {
                text = await transcript;
            }
            catch (OperationCanceledException) when (cancelled)
            {
                return [];
            }
            catch (TranscriptionException e)
            {
                Fail(e.Message);
                return [];
            }
            catch (Exception e)
            {
                Log.Error("区切りをまとめて文字にできませんでした", e);
                Fail("文字起こしでエラーが起きました。（" + e.Message + "）");
                return [];
            }

            // raw gets the text before TextPostProcessor, spoken gets it after.
            raw.Append(text);
            var cleaned = TextPostProcessor.Process(text);
            spoken.Append(cleaned);
            return keys.Push(cleaned, false);
        }

        raw.Append(segment.Text);
        var filtered = fillers.Push(segment.Text!, false);
        spoken.Append(filtered);
        return keys.Push(filtered, false);
    }

    private async Task TypeAsync(TypedPiece piece)
    {
        if (!targetReady)
        {
            targetReady = true;
            target = await output.PrepareTargetAsync();
        }

        // 前に出すのを待つ間に止められていたら、何も打たない
        if (cancelled)
        {
            return;
        }

        // Key presses skip restyling and are not recorded in inserted.
        if (piece.Keys is { } pressed)
        {
            await output.PressKeysAsync(pressed);
            return;
        }

        var text = piece.Text;
        // Fixed pieces and whitespace-only text are typed as they are.
        if (Restyle is { } restyle && !piece.Fixed && text.Trim().Length > 0)
        {
            text = await RestyleOrKeepAsync(restyle, text);
        }

        // Restyling returns an empty string when Cancel interrupts it, so nothing is typed.
        if (text.Length == 0 || cancelled)
        {
            return;
        }

        await output.StreamAsync(text);
        inserted.Append(text);
    }

    private async Task<string> RestyleOrKeepAsync(Func<string, CancellationToken, Task<string>> restyle, string text)
    {
        try
        {
            var restyled = (await restyle(text, stop.Token)).Trim();
            // An empty restyled result falls back to the spoken text. Exceptions other than
            // ServerException, and cancellation after Cancel, leave TypeAsync and end the
            // consumer.
            return restyled.Length > 0 ? restyled : text;
        }
        catch (ServerException e)
        {
            Log.Warn($"口調を書き換えられなかったので、話したとおりに入れます: {e.Status} {e.Code}");
            return text;
        }
        catch (OperationCanceledException) when (cancelled)
        {
            return "";
        }
    }

    /// <summary>これ以上は打たない（どのスレッドからでもよい）</summary>
    public void Cancel()
    {
        if (cancelled)
        {
            return;
        }

        cancelled = true;
        // Cancels batch transcriptions, restyling and the wait in FinishCoreAsync, all of which
        // use stop.Token.
        stop.Cancel();
        ClearPreview();
    }

    /// <summary>録音を止めたあと、残りの文字を待って打ち終える</summary>
    public Task<LiveResult> FinishAsync(CancellationToken cancellationToken) =>
        finishing ??= FinishCoreAsync(cancellationToken);

    /// <summary>
    /// Only the token of the first FinishAsync call reaches here; later calls return the same task.
    /// </summary>
    private async Task<LiveResult> FinishCoreAsync(CancellationToken cancellationToken)
    {
        lock (gate)
        {
            closed = true;
            // Audio left since the last boundary becomes one more segment; after Cancel it is
            // dropped.
            if (transcribeSegment is not null && !cancelled && pendingAudio.Count > 0)
            {
                // 最後の区切り
                CutSegment();
            }
        }

        try
        {
            // Only realtime mode waits for the session's remaining text. Batch mode instead waits
            // on the queued transcription tasks inside the consumer.
            if (transcribeSegment is null && !cancelled && session is not null)
            {
                // 止められたら、待つのもやめる
                using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stop.Token);
                await session.FinishAsync(FinishTimeout, waiting.Token);
            }
        }
        catch (OperationCanceledException) when (cancelled)
        {
        }
        finally
        {
            lock (gate)
            {
                if (transcribeSegment is null)
                {
                    // 完了を待ちきれなかった区切りは、届いたところまでの文字を使う
                    for (; released < items.Count; released++)
                    {
                        segments.Writer.TryWrite(new Segment(items[released].Text ?? items[released].Draft, null, false));
                    }
                }

                // Setting this under the same lock as the flush loop means no OnCompleted can
                // queue an item after the loop.
                flushed = true;
            }

            // The end marker follows every queued segment. Completing the writer lets ReadAllAsync
            // finish once the queue is empty.
            segments.Writer.TryWrite(new Segment(null, null, true));
            segments.Writer.TryComplete();
        }

        // An exception from the consumer surfaces here.
        await consumer;
        ClearPreview();
        // Failure が null なら失敗していない（LiveResult は null を受け取る）
        return new LiveResult(failure, raw.ToString(), inserted.ToString(), target, SentAudioSeconds, spoken.ToString());
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing without FinishAsync counts as Cancel, so queued text is not typed.
        if (finishing is null)
        {
            Cancel();
        }

        lock (gate)
        {
            closed = true;
            flushed = true;
        }

        // Completing the writer lets the consumer end after draining what is already queued.
        segments.Writer.TryComplete();
        if (session is not null)
        {
            await session.DisposeAsync();
        }

        try
        {
            await consumer;
        }
        catch (Exception e)
        {
            Log.Warn("入力を片づけるときにエラーが出ました", e);
        }

        ClearPreview();
    }

    /// <summary>打つ列の 1 つ。リアルタイム変換の文字、まとめて変換している区切り、終わりの印のどれか</summary>
    private sealed record Segment(string? Text, Task<string>? Transcript, bool End);

    private sealed class Item(string id)
    {
        public string Id { get; } = id;
        public string Draft { get; set; } = "";
        public string? Text { get; set; }
    }
}
