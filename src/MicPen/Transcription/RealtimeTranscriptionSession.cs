/*
 * Streams 16 kHz microphone audio to a realtime transcription WebSocket and raises events as text
 * arrives for each committed segment. Start queues the first session.update and launches RunAsync,
 * which fetches the key, connects, and then runs a send loop that drains the outgoing channel and
 * a receive loop that passes each JSON message to Handle. AppendAudio, Commit and UpdatePrompt
 * only enqueue messages, so callers never wait on the network. The send loop holds everything
 * after the first update until the server confirms it. Item ids that have been seen and finished
 * are tracked under gate, so FinishAsync can wait for every segment, while Fail records the first
 * error, releases every waiter and raises Failed.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using MicPen.Core;

namespace MicPen.Transcription;

/// <summary>
/// ストリーミング変換のセッションに渡す設定。
/// 実行中のプロンプトの変更は <see cref="RealtimeTranscriptionSession.UpdatePrompt"/> で反映する。
/// </summary>
public sealed record RealtimeOptions(string Model, string Language, string Prompt, IReadOnlyList<string> Keywords, string Delay, string? NoiseReduction = null);

/// <summary>
/// OpenAI の Realtime API（文字起こし専用）へのストリーミング接続。
/// 録音しながら 16 kHz のサンプルを 24 kHz に変換して送り、確定した区切りごとに文字を受け取る。
/// </summary>
public sealed class RealtimeTranscriptionSession : IAsyncDisposable
{
    /// <summary>
    /// RunAsync reads this once per session at connect time, so a change affects only sessions that
    /// connect afterwards.
    /// </summary>
    internal static Uri Endpoint { get; set; } = new("wss://api.openai.com/v1/realtime?intent=transcription");
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>16 kHz モノラルを API 用 24 kHz へ送るリサンプラーの選択。<see langword="true"/> なら SincResampler、<see langword="false"/> なら Resampler。</summary>
    internal static bool UseSincResampler { get; set; } = true;

    public const int ApiSampleRate = 24000;

    private readonly ClientWebSocket socket = new();
    /// <summary>
    /// Several producers write here (Start, UpdatePrompt, AppendAudio, Commit and FinishAsync), and
    /// only SendLoopAsync reads, hence SingleReader. Because the channel is unbounded, TryWrite
    /// fails only after DisposeAsync has completed the writer, and the message is then dropped.
    /// </summary>
    private readonly Channel<string> outgoing = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Cancelled when either loop stops or on dispose; its token ends key retrieval, the connect,
    /// and both loops.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Completed by session.updated, or by Fail so that SendLoopAsync and FinishAsync stop waiting;
    /// continuations run asynchronously so they do not execute inside the receive loop.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Guards seenItems, finishedItems and finalCommit, which the receive loop writes and
    /// FinishAsync reads from another thread.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Holds item ids from any server event that carried one; FinishAsync waits until each of these
    /// also appears in finishedItems.
    /// </summary>
    private readonly HashSet<string> seenItems = [];
    private readonly HashSet<string> finishedItems = [];
    private readonly IResampler resampler = UseSincResampler
        ? new SincResampler()
        : new Resampler(16000, ApiSampleRate);
    private RealtimeOptions options = null!;
    /// <summary>
    /// Set by FinishAsync before it sends the final commit, and completed by a commit
    /// acknowledgement, an error tagged with FinalCommitEventId, or Fail.
    /// </summary>
    private TaskCompletionSource? finalCommit;
    private Task? runTask;
    private bool failed;
    /// <summary>
    /// Sent as the event_id of the closing commit so HandleError can recognise an error caused by
    /// that commit.
    /// </summary>
    private const string FinalCommitEventId = "micpen_final_commit";
    /// <summary>
    /// Counts input samples at 16 kHz, before resampling; Interlocked is used because AppendAudio
    /// and SentSeconds may run on different threads.
    /// </summary>
    private long sentSamples;
    /// <summary>
    /// Becomes true only when session.updated arrives, so SentSeconds reports 0 until the server
    /// has accepted the configuration; after that, 32,000 counted samples report 2.0 seconds.
    /// </summary>
    private volatile bool connected;
    /// <summary>
    /// Set in RunAsync's finally once the connection attempt or the loops end; AppendAudio and
    /// UpdatePrompt then stop queuing.
    /// </summary>
    private volatile bool closed;
    public bool HasFailed => failed;
    public string? Failure { get; private set; }

    public event Action<string, string>? Delta;
    public event Action<string, string>? Completed;
    public event Action<string>? Failed;

    /// <summary>送信の列に入れた音声の長さ。接続が確立するまでは 0 を返す。</summary>
    public double SentSeconds => connected ? Interlocked.Read(ref sentSamples) / 16000d : 0;

    /// <summary>API キーで接続する。</summary>
    public static RealtimeTranscriptionSession Start(string apiKey, RealtimeOptions options)
        => Start(_ => Task.FromResult(apiKey), options, temporaryKey: false);

    /// <summary>
    /// サーバー中継の一時トークンで接続する。
    /// <paramref name="getKey"/> は接続処理の中で呼ばれるので、その間に話した分も列に溜めて届けられる。
    /// </summary>
    public static RealtimeTranscriptionSession Start(Func<CancellationToken, Task<string>> getKey, RealtimeOptions options)
        => Start(getKey, options, temporaryKey: true);

    /// <summary>
    /// セッションを作り、最初の session.update を列に入れてから接続を始める。
    /// </summary>
    private static RealtimeTranscriptionSession Start(Func<CancellationToken, Task<string>> getKey, RealtimeOptions options, bool temporaryKey)
    {
        var session = new RealtimeTranscriptionSession { options = options };
        // The configuration must be the first message in the channel, because SendLoopAsync treats
        // the first message it reads as the one whose confirmation it waits for.
        session.outgoing.Writer.TryWrite(BuildSessionUpdate(options));
        // RunAsync yields before doing any work, so Start returns without waiting for the key or
        // the connection.
        session.runTask = session.RunAsync(getKey, temporaryKey);
        return session;
    }

    /// <summary>
    /// 途中でプロンプトを差し替え、session.update を送り直す。
    /// </summary>
    public void UpdatePrompt(string prompt)
    {
        if (failed || closed) return;
        // The record is replaced with a modified copy, and the resend carries the full
        // configuration, not only the prompt.
        options = options with { Prompt = prompt };
        outgoing.Writer.TryWrite(BuildSessionUpdate(options));
    }

    internal static string BuildSessionUpdate(RealtimeOptions options)
    {
        var transcription = new JsonObject
        {
            ["model"] = options.Model,
        };
        // 空のプロンプトは送らない。
        if (options.Prompt.Trim().Length > 0)
            transcription["prompt"] = options.Prompt.Trim();

        // Keywords are sanitized, empty results are dropped, and duplicates are removed with
        // ordinal equality, so two entries that sanitize to the same text are sent once; if none
        // remain, the keywords field is omitted.
        var keywords = options.Keywords.Select(OpenAiTranscriber.SanitizeKeyword).Where(k => k.Length > 0).Distinct().ToArray();
        if (keywords.Length > 0)
            transcription["keywords"] = new JsonArray(keywords.Select(k => (JsonNode?)k).ToArray());
        // 言語の指定があるときだけ languages に入れる。
        if (!string.IsNullOrWhiteSpace(options.Language))
            transcription["languages"] = new JsonArray(options.Language);
        // 遅延指定は空のときは送らない。
        if (!string.IsNullOrWhiteSpace(options.Delay))
            transcription["delay"] = options.Delay;

        // turn_detection is written as JSON null, and the declared format is raw PCM at 24 kHz,
        // matching what AppendAudio produces.
        var update = new JsonObject
        {
            ["type"] = "session.update",
            ["session"] = new JsonObject
            {
                ["type"] = "transcription",
                ["audio"] = new JsonObject
                {
                    ["input"] = new JsonObject
                    {
                        ["format"] = new JsonObject
                        {
                            ["type"] = "audio/pcm",
                            ["rate"] = ApiSampleRate,
                        },
                        ["transcription"] = transcription,
                        // 区切りはこちらの commit で取るので、サーバー側の区切り検出は使わない。
                        ["turn_detection"] = null,
                    },
                },
            },
        };
        // 指定があるときだけサーバー側の雑音抑制を使う。
        if (!string.IsNullOrWhiteSpace(options.NoiseReduction))
            update["session"]!["audio"]!["input"]!["noise_reduction"] = new JsonObject { ["type"] = options.NoiseReduction };
        return update.ToJsonString(JsonOptions);
    }

    /// <summary>16 kHz のモノラルを 24 kHz に変換して送る（録音のブロックごとに随時呼んでよい）。</summary>
    public void AppendAudio(ReadOnlySpan<short> samples)
    {
        // Samples that arrive before the connection is ready are still counted and queued, and
        // they are sent after session.updated.
        if (failed || closed || samples.IsEmpty) return;
        Interlocked.Add(ref sentSamples, samples.Length);
        // When the resampler returns nothing for this block, no append message is queued, although
        // the input samples were already counted.
        var converted = resampler.Process(samples);
        if (converted.Length == 0) return;

        // The 16-bit samples are reinterpreted as bytes in the process's native byte order; for
        // example, 240 converted samples become 480 bytes and 640 Base64 characters.
        var bytes = MemoryMarshal.AsBytes(converted.AsSpan());
        var base64 = Convert.ToBase64String(bytes);
        // 数 ms おきに来る小さな断片は JSON を直接組み立てて短く保つ。
        outgoing.Writer.TryWrite("{\"type\":\"input_audio_buffer.append\",\"audio\":\"" + base64 + "\"}");
    }

    /// <summary>ここまでの音声を区切りとして確定し、文字起こしさせる。</summary>
    public void Commit()
    {
        // Each commit closes the current segment, and the server's committed and completed events
        // for it are tracked by item id in Handle.
        if (failed) return;
        outgoing.Writer.TryWrite("{\"type\":\"input_audio_buffer.commit\"}");
    }

    /// <summary>録音終了の commit を送って全文の完了を待つ。長くても <paramref name="timeout"/> で打ち切る。</summary>
    public async Task FinishAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // The deadline is fixed before any waiting, so the readiness wait, the acknowledgement
        // wait, the grace delay and the polling all share one timeout budget.
        var deadline = DateTime.UtcNow + timeout;
        if (failed) return;

        // 接続の準備ができるまでは timeout の範囲で待つ。
        if (await Task.WhenAny(ready.Task, Task.Delay(Remaining(deadline), cancellationToken)) != ready.Task || failed)
        {
            // Task.WhenAny does not throw on cancellation, so cancellation is raised here; on a
            // timeout or failure the method returns without sending the final commit.
            cancellationToken.ThrowIfCancellationRequested();
            return;
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // finalCommit is published before the commit is queued, so the acknowledgement always
        // finds a waiter to complete.
        using (gate.EnterScope()) finalCommit = completion;

        outgoing.Writer.TryWrite("{\"event_id\":\"" + FinalCommitEventId + "\",\"type\":\"input_audio_buffer.commit\"}");
        // Waits at most three seconds, and never past the deadline, for completion by any
        // committed event, an error tagged with the final event id, or Fail; for example, with 1.2
        // s remaining the wait is 1.2 s.
        await Task.WhenAny(
            completion.Task,
            Task.Delay(Min(Remaining(deadline), TimeSpan.FromSeconds(3)), cancellationToken));
        cancellationToken.ThrowIfCancellationRequested();

        // 確定応答と最後の delta の受信は前後し得る。
        await Task.Delay(Min(Remaining(deadline), TimeSpan.FromMilliseconds(300)), cancellationToken);
        // Polls every 50 ms; if no item id was ever seen, All is true on the first pass and the
        // method returns at once.
        while (DateTime.UtcNow < deadline && !failed)
        {
            // 受け取った区切りがすべて完了したら待つのをやめる。
            using (gate.EnterScope())
            {
                if (seenItems.All(finishedItems.Contains)) return;
            }

            await Task.Delay(50, cancellationToken);
        }

        // Reached when the deadline passes with unfinished items, or when a failure ends the
        // polling.
        Log.Warn("リアルタイム変換の結果を待ちきれませんでした");
    }

    private static TimeSpan Remaining(DateTime deadline)
    {
        var remaining = deadline - DateTime.UtcNow;
        // A passed deadline yields zero rather than a negative span, which Task.Delay would
        // reject.
        return remaining.Ticks > 0 ? remaining : TimeSpan.Zero;
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    private async Task RunAsync(Func<CancellationToken, Task<string>> getKey, bool temporaryKey)
    {
        var token = lifetime.Token;
        try
        {
            // キーの取得と接続は呼び出し元を止めずに行い、その間の音声は列に溜めておく。
            await Task.Yield();
            // Runs after Task.Yield, so Start's caller is already free while the key is fetched
            // and audio keeps queuing.
            var key = await getKey(token);
            // With CollectHttpResponseDetails set, HttpStatusCode is filled when the handshake is
            // rejected; zero means no HTTP response was obtained.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + key);
            // 接続が拒否されたときの HTTP 状態コードを取れるようにする。
            socket.Options.CollectHttpResponseDetails = true;
            var connectStarted = Environment.TickCount64;
            await socket.ConnectAsync(Endpoint, token);
            Log.Info($"リアルタイム変換に接続しました（{Environment.TickCount64 - connectStarted} ms）");

            // Both loops run concurrently, and the first to end, whether normally or by exception,
            // ends the session.
            var receiving = ReceiveLoopAsync(token);
            var sending = SendLoopAsync(token);
            var stopped = await Task.WhenAny(receiving, sending);
            // 送受信が例外で止まったときは、接続が切れたとして知らせる（止めるときの中断は除く）。
            if (stopped.IsFaulted && !token.IsCancellationRequested)
            {
                Log.Warn("リアルタイム変換の接続が切れました", stopped.Exception!.GetBaseException());
                Fail("リアルタイム変換の接続が切れました。");
            }
            // Cancelling lifetime stops the loop that is still running; the ContinueWith wrappers
            // let both loops be awaited without rethrowing their exceptions.
            await lifetime.CancelAsync();
            await Task.WhenAll(receiving.ContinueWith(static _ => { }), sending.ContinueWith(static _ => { }));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // 終了時の停止
        }
        catch (TranscriptionException ex)
        {
            Fail(ex.Message);
        }
        catch (WebSocketException ex) when (temporaryKey && (int)socket.HttpStatusCode is not 0)
        {
            // With a server-issued key, any HTTP rejection is logged for administrators, and the
            // user sees a generic retry message instead of the status-specific text below.
            Log.Warn($"【管理者向け】サーバーからもらった鍵で、リアルタイム変換に接続できませんでした（HTTP {(int)socket.HttpStatusCode}）", ex);
            Fail("音声入力が一時的に使えません。しばらくしてからお試しください。");
        }
        catch (WebSocketException ex)
        {
            Log.Warn($"リアルタイム変換に接続できませんでした（HTTP {(int)socket.HttpStatusCode}）", ex);
            // For example, a 401 handshake maps to the API key message, 429 to the usage-limit
            // message, and no response at all (status 0) to the network message.
            var text = socket.HttpStatusCode switch
            {
                HttpStatusCode.Unauthorized => "APIキーが正しくありません。設定を確認してください。",
                HttpStatusCode.TooManyRequests => "OpenAI の利用上限に達したか、クレジット残高がありません。",
                (HttpStatusCode)0 => "OpenAI に接続できませんでした。インターネットの接続を確認してください。",
                _ => $"リアルタイム変換に接続できませんでした（{(int)socket.HttpStatusCode}）。",
            };
            Fail(text);
        }
        catch (Exception ex)
        {
            Log.Error("リアルタイム変換でエラーが出ました", ex);
            Fail("リアルタイム変換でエラーが起きました。（" + ex.Message + "）");
        }
        finally
        {
            // Set on every exit path, including cancellation and failure.
            closed = true;
        }
    }

    private async Task SendLoopAsync(CancellationToken token)
    {
        // 最初の session.update を送ったら、その応答を待ってから残りを送る。
        var first = true;
        await foreach (var message in outgoing.Reader.ReadAllAsync(token))
        {
            // Each queued string goes out as one complete text frame.
            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, endOfMessage: true, token);
            if (first)
            {
                first = false;
                // Audio queued behind the first update stays in the channel until session.updated
                // arrives; with no answer within ten seconds the session fails and the send loop
                // ends, which in turn ends RunAsync.
                if (await Task.WhenAny(ready.Task, Task.Delay(TimeSpan.FromSeconds(10), token)) != ready.Task) { Fail("リアルタイム変換の準備ができませんでした（応答なし）。"); return; }
                // 準備中に失敗したときは報告済みなので送信だけ止める。
                if (failed) return;
            }
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        // Frames are read in 64 KiB pieces and joined in message until EndOfMessage, so larger
        // JSON messages are reassembled before parsing.
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                Log.Info($"リアルタイム変換の接続が閉じられました: {socket.CloseStatus} {socket.CloseStatusDescription}");
                // A close before session.updated is reported as a failure; after it, the loop just
                // ends and RunAsync shuts down without raising Failed.
                if (!ready.Task.IsCompleted) Fail("リアルタイム変換の接続が切れました。");
                return;
            }

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;

            try
            {
                // A message that fails to parse or dispatch is logged and skipped, so the
                // connection keeps running.
                Handle(message.ToArray());
            }
            catch (Exception ex)
            {
                Log.Error("リアルタイム変換の応答を処理できませんでした", ex);
            }

            // Empties the stream for the next message while keeping its capacity.
            message.SetLength(0);
        }
    }

    private void Handle(byte[] data)
    {
        using var doc = JsonDocument.Parse(data);
        var root = doc.RootElement;
        // A message without a type throws, and the receive loop logs it; unknown types are
        // ignored.
        switch (root.GetProperty("type").GetString())
        {
            case "session.updated":
                connected = true;
                ready.TrySetResult();
                break;
            case "input_audio_buffer.committed":
                // The committed item id is recorded so FinishAsync waits for its transcription.
                Remember(root);
                using (gate.EnterScope()) finalCommit?.TrySetResult();
                break;
            case "conversation.item.input_audio_transcription.delta":
            {
                var itemId = Remember(root);
                var delta = root.TryGetProperty("delta", out var d) ? d.GetString() ?? "" : "";
                // Deltas without an item id or with empty text are not raised.
                if (itemId is not null && delta.Length > 0) Delta?.Invoke(itemId, delta);
                break;
            }
            case "conversation.item.input_audio_transcription.completed":
            {
                var itemId = Remember(root);
                var transcript = root.TryGetProperty("transcript", out var t) ? t.GetString() ?? "" : "";
                if (itemId is null) break;
                // The id is marked finished under the gate before Completed fires, so a concurrent
                // FinishAsync already sees it as done.
                using (gate.EnterScope()) finishedItems.Add(itemId);
                Completed?.Invoke(itemId, transcript);
                break;
            }
            case "conversation.item.input_audio_transcription.failed":
            {
                // 失敗した区切りは記録し、空の結果として完了扱いにする。
                var itemId = Remember(root);
                // When error is absent or not an object, err stays the default element, whose kind
                // is Undefined, so code and message become empty strings.
                var err = root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object ? e : default;
                var code = err.ValueKind == JsonValueKind.Object && err.TryGetProperty("code", out var c) ? c.ToString() : "";
                var message = err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var m) ? m.ToString() : "";
                Log.Warn($"リアルタイム変換で一部を変換できませんでした: {code} {message}");
                if (itemId is null) break;
                using (gate.EnterScope()) finishedItems.Add(itemId);
                Completed?.Invoke(itemId, "");
                break;
            }
            case "error":
                HandleError(root);
                break;
        }
    }

    private string? Remember(JsonElement root)
    {
        // Returns null when item_id is missing; otherwise the id goes into seenItems, a set, so
        // repeated events for one item count once.
        var itemId = root.TryGetProperty("item_id", out var item) ? item.GetString() : null;
        if (itemId is null) return null;
        using (gate.EnterScope()) seenItems.Add(itemId);
        return itemId;
    }

    private void HandleError(JsonElement root)
    {
        var err = root.GetProperty("error");
        // Fields that are missing or are not strings are treated as null.
        var code = err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
        var message = err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        var eventId = err.TryGetProperty("event_id", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        // 空の入力バッファは、何も喋らずにホットキーを放したときに普通に起こる。
        // 録音終了で空だった場合は待っていた最終結果が無いだけなので、エラーは見せない。
        if (code == "input_audio_buffer_commit_empty" || eventId == FinalCommitEventId)
        {
            // An error for the final commit releases FinishAsync's acknowledgement wait; an
            // empty-commit error for any other commit is dropped silently.
            if (eventId == FinalCommitEventId)
                using (gate.EnterScope()) finalCommit?.TrySetResult();
            return;
        }

        Log.Warn("リアルタイム変換がエラーを返しました: " + code + " " + message);
        // クレジット切れはセッションごと止める。
        if (OpenAiTranscriber.IsOutOfCredits(code))
        {
            // Out-of-credit errors fail the session whether or not it is ready.
            Fail(OpenAiTranscriber.ReportOutOfCredits(code + " " + message));
            return;
        }

        // Other errors fail the session only before session.updated; once the session is ready
        // they are only logged and it continues.
        if (!ready.Task.IsCompleted) Fail("リアルタイム変換を始められませんでした。（" + message + "）");
    }

    private void Fail(string userMessage)
    {
        // Only the first failure is kept; later calls return without changing Failure or raising
        // Failed again.
        if (failed) return;
        Failure = userMessage;
        failed = true;
        // 準備前に失敗したとき、待ち手を引き止めない
        ready.TrySetResult();
        // Releasing finalCommit lets FinishAsync move on instead of waiting out its three-second
        // window.
        using (gate.EnterScope()) finalCommit?.TrySetResult();
        // Failed is raised on whichever thread called Fail, often the receive or send loop.
        Failed?.Invoke(userMessage);
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer ends the send loop's enumeration once the channel is empty, and
        // later TryWrite calls return false.
        outgoing.Writer.TryComplete();
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // The close handshake gets two seconds, and any failure is swallowed so disposal
                // continues.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", timeout.Token);
            }
        }
        catch
        {
        }

        // Cancelling lifetime stops both loops and any pending key fetch or connect; runTask is
        // awaited before the socket is disposed, so the loops are finished before disposal.
        await lifetime.CancelAsync();
        if (runTask is not null)
        {
            try { await runTask; } catch { }
        }

        socket.Dispose();
        lifetime.Dispose();
    }
}
