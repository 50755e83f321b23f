using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using MicPen.Audio;
using MicPen.Core;
using MicPen.Transcription;
using Xunit;

namespace MicPen.Tests;

public sealed class DictationTests
{
    /// <summary>
    /// Message expected whenever insufficient_quota reaches the user, whether it arrives as a
    /// realtime error event or as an HTTP 503 body from the server.
    /// </summary>
    private const string OutOfCredits = "音声入力が一時的に使えません。管理者にお問い合わせください。";
    /// <summary>
    /// Shared by the realtime tests; no assertion looks at these values, only at the traffic and
    /// results the session produces.
    /// </summary>
    private static readonly RealtimeOptions Options = new("gpt-live-transcribe", "ja", "こんにちは。", ["MicPen"], "low");

    [Fact]
    public async Task RealtimeSessionDeliversTheTranscriptOfTheAudio()
    {
        // Created before the session because its constructor points
        // RealtimeTranscriptionSession.Endpoint at this listener. Unlisted types such as
        // input_audio_buffer.append get an empty reply list, which keeps the socket open, and the
        // transcript is sent only after the commit.
        await using var server = new RealtimeStandIn(type => type switch
        {
            "session.update" => ["""{"type":"session.updated"}"""],
            "input_audio_buffer.commit" =>
            [
                """{"type":"input_audio_buffer.committed","item_id":"item_1"}""",
                """{"type":"conversation.item.input_audio_transcription.completed","item_id":"item_1","transcript":"今日は晴れです。"}""",
            ],
            _ => [],
        });
        var texts = new List<string>();
        await using var session = RealtimeTranscriptionSession.Start(_ => Task.FromResult("temp-key"), Options);
        // The handler may run on the session's receive thread, so additions to texts are locked.
        session.Completed += (_, text) => { lock (texts) texts.Add(text); };

        session.AppendAudio(new short[1600]);
        // The scripted transcript follows only the commit message, so the test expects finishing
        // to send input_audio_buffer.commit and wait for the result within the ten-second limit.
        await session.FinishAsync(TimeSpan.FromSeconds(10));

        Assert.Null(session.Failure);
        Assert.Equal(["今日は晴れです。"], texts);
        Assert.Equal("Bearer temp-key", server.Authorization);
        Assert.Contains("input_audio_buffer.append", server.Received);
    }

    [Fact]
    public async Task RealtimeSessionStopsWithTheAdminMessageWhenCreditsRunOut()
    {
        // The quota error follows straight after session.updated, before any audio is answered;
        // every later message gets no reply.
        await using var server = new RealtimeStandIn(type => type == "session.update"
            ? ["""{"type":"session.updated"}""", """{"type":"error","error":{"code":"insufficient_quota","message":"You exceeded your current quota."}}"""]
            : []);
        // Continuations run asynchronously so the awaiting test does not resume inline on the
        // thread raising Failed; TrySetResult ignores any further raise.
        var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var session = RealtimeTranscriptionSession.Start(_ => Task.FromResult("temp-key"), Options);
        session.Failed += message => failed.TrySetResult(message);

        session.AppendAudio(new short[1600]);

        Assert.Equal(OutOfCredits, await failed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(OutOfCredits, session.Failure);
        // The raw error code is kept in a static on OpenAiTranscriber, apart from the user-facing
        // message.
        Assert.Contains("insufficient_quota", OpenAiTranscriber.LastOutOfCreditsDetail);
    }

    [Fact]
    public async Task RealtimeSessionReportsAConnectionThatDropsAfterItIsReady()
    {
        await using var server = new RealtimeStandIn(type => type == "session.update" ? ["""{"type":"session.updated"}"""] : null);
        await using var session = RealtimeTranscriptionSession.Start(_ => Task.FromResult("temp-key"), Options);

        session.AppendAudio(new short[1600]);
        await session.FinishAsync(TimeSpan.FromSeconds(10));

        // FinishAsync completes without throwing here; the drop surfaces only through Failure.
        Assert.Equal("リアルタイム変換の接続が切れました。", session.Failure);
    }

    [Fact]
    public async Task TranscriberSendsTheClipAsAWavFormAndReturnsTheText()
    {
        // Answers exactly one request with 200 and this JSON body.
        await using var server = new ServerStandIn(HttpStatusCode.OK, """{"text":"こんにちは"}""");
        var transcriber = new OpenAiTranscriber(new HttpClient());
        // 8000 zero samples; the test only checks that a WAV file part is sent.
        var clip = new AudioClip(new short[8000]);

        // The prompt has surrounding spaces, and the vocabulary holds a duplicate that differs
        // only by whitespace plus an empty entry, to exercise trimming and filtering.
        var text = await transcriber.TranscribeAsync(clip, server.Server, "login-token",
            new TranscriptionContext("ja", " 前置き ", ["MicPen", " MicPen\n", ""]), CancellationToken.None);

        Assert.Equal("こんにちは", text);
        Assert.Equal("/api/transcribe", server.Path);
        Assert.Equal("Bearer login-token", server.Authorization);
        // The body is read as UTF-8 text, so the binary samples are mangled but the ASCII RIFF tag
        // of the WAV header survives for matching.
        Assert.Contains("RIFF", server.Body);
        Assert.Contains("name=\"file\"", server.Body);
        // A multipart field value sits between the part header's blank line and the next CRLF, so
        // this shows the prompt was sent trimmed.
        Assert.Contains("\r\n\r\n前置き\r\n", server.Body);
        // 同じ語は 1 度だけ送り、空の語は送らない
        Assert.Single(server.Body.Split("name=\"keywords\"").Skip(1));
    }

    /// <summary>
    /// A 403 with not_subscribed maps to the subscription message; a 503 with insufficient_quota
    /// maps to the quota message.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"not_subscribed"}""", MicPenServer.NotSubscribedMessage)]
    [InlineData(HttpStatusCode.ServiceUnavailable, """{"error":"insufficient_quota","message":"quota"}""", OutOfCredits)]
    public async Task TranscriberWrapsARefusalWithTheServerErrorInside(HttpStatusCode status, string body, string message)
    {
        await using var server = new ServerStandIn(status, body);
        var transcriber = new OpenAiTranscriber(new HttpClient());

        var error = await Assert.ThrowsAsync<TranscriptionException>(() => transcriber.TranscribeAsync(
            new AudioClip(new short[1600]), server.Server, "login-token",
            new TranscriptionContext("ja", null, []), CancellationToken.None));

        Assert.Equal(message, error.Message);
        // The user-facing TranscriptionException keeps MicPenServer's ServerException as its
        // cause.
        Assert.IsType<ServerException>(error.InnerException);
    }

    [Fact]
    public async Task KeyPoolHandsOutThePreparedKeyUntilItNearlyExpires()
    {
        // Lifetimes are handed out in order: key1 lives ten minutes, key2 only five seconds, key3
        // ten minutes.
        var lifetimes = new Queue<TimeSpan>([TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(10)]);
        var made = 0;
        var pool = new RealtimeKeyPool(_ =>
        {
            // Counts factory calls; the final total of three proves the two takes of key1 cost a
            // single call.
            made++;
            return Task.FromResult(new RealtimeKey("key" + made, DateTimeOffset.UtcNow + lifetimes.Dequeue()));
        });

        // Starts fetching key1 ahead of the first take.
        pool.Prepare();
        Assert.Equal("key1", (await pool.TakeAsync(CancellationToken.None)).Value);
        Assert.Equal("key1", (await pool.TakeAsync(CancellationToken.None)).Value);
        // Clear drops key1, so the next take has to call the factory.
        pool.Clear();
        // 期限の近い鍵は使わずに取り直す
        Assert.Equal("key2", (await pool.TakeAsync(CancellationToken.None)).Value);
        // key2 is at most five seconds from expiry, so this take does not reuse it and gets a
        // fresh key3.
        Assert.Equal("key3", (await pool.TakeAsync(CancellationToken.None)).Value);
        Assert.Equal(3, made);
    }

    [Fact]
    public async Task KeyPoolRecoversFromAFailedPrepareAndPassesTheFactorysErrorOn()
    {
        // Flipped between steps to decide whether the next factory call throws.
        var fail = true;
        // When failing, the lambda throws synchronously rather than returning a faulted task.
        var pool = new RealtimeKeyPool(_ => fail
            ? throw new ServerException(ServerErrorKind.Unauthorized, MicPenServer.LoginExpiredMessage)
            : Task.FromResult(new RealtimeKey("key", DateTimeOffset.UtcNow.AddMinutes(10))));

        // This prepare fails; the pool must not keep that failure for the later take.
        pool.Prepare();
        fail = false;
        // The take calls the factory again, now successfully, instead of rethrowing the prepare's
        // error.
        Assert.Equal("key", (await pool.TakeAsync(CancellationToken.None)).Value);

        fail = true;
        pool.Clear();
        // With no key kept, the factory's ServerException reaches the caller unwrapped, with its
        // Kind intact.
        var error = await Assert.ThrowsAsync<ServerException>(() => pool.TakeAsync(CancellationToken.None));
        Assert.Equal(ServerErrorKind.Unauthorized, error.Kind);
    }

    /// <summary>
    /// Each case splits the same sentence at a different point: inside あのー, inside えーと, and just
    /// before あのー.
    /// </summary>
    [Theory]
    [InlineData("えーと、今日は、あの", "ー、晴れです。")]
    [InlineData("えー", "と、今日は、あのー、晴れです。")]
    [InlineData("えーと、今日は、", "あのー、晴れです。")]
    public void FillersAreRemovedAcrossFragmentsAsInTheWholeText(string first, string second)
    {
        var filter = new FillerFilter();

        // The second argument marks the last fragment. In the first case, the trailing あの cannot
        // be emitted by the first push; it must wait until ー in the next fragment shows it is a
        // filler.
        var streamed = filter.Push(first, false) + filter.Push(second, true);

        Assert.Equal("今日は、晴れです。", streamed);
        Assert.Equal(streamed, TextPostProcessor.Process(first + second));
    }

    [Fact]
    public void ASurpriseWithALongerVowelIsKeptWhole()
    {
        // The stretched えーー followed by っ is an exclamation, not a filler, so nothing is removed.
        Assert.Equal("えーーっ、本当？", new FillerFilter().Push("えーーっ、本当？", true));
    }

    /// <summary>
    /// Binds port 0 so the OS picks a free loopback port, reads that port, and frees it by
    /// disposing the probe so an HttpListener can take it.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>リアルタイム変換の WebSocket の代わり。届いた種類ごとに決まった応答を返す（null なら接続を断ち切る）</summary>
    private sealed class RealtimeStandIn : IAsyncDisposable
    {
        /// <summary>
        /// Serves a single WebSocket connection. Every wait is bounded by the twenty-second
        /// timeout, which disposal also cancels.
        /// </summary>
        private readonly HttpListener listener = new();
        private readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
        private readonly Task serving;

        public RealtimeStandIn(Func<string, string[]?> reply)
        {
            var port = FreePort();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The endpoint is static and shared by every session, so a session started after this
            // constructor connects here.
            RealtimeTranscriptionSession.Endpoint = new Uri($"ws://127.0.0.1:{port}/");
            serving = ServeAsync(reply);
        }

        public string? Authorization { get; private set; }
        public List<string> Received { get; } = [];

        private async Task ServeAsync(Func<string, string[]?> reply)
        {
            // Only the first request is accepted, and the Authorization header is taken from that
            // upgrade request.
            var context = await listener.GetContextAsync().WaitAsync(timeout.Token);
            Authorization = context.Request.Headers["Authorization"];
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            // Each incoming message is reassembled across frames in this 1 MiB buffer until
            // EndOfMessage, with each read continuing after the bytes already received.
            var buffer = new byte[1 << 20];
            while (socket.State == WebSocketState.Open)
            {
                var length = 0;
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), timeout.Token);
                    length += result.Count;
                } while (!result.EndOfMessage);
                // A close frame from the client ends serving.
                if (result.MessageType == WebSocketMessageType.Close) return;

                // Only the type field of each JSON message is read and recorded, in arrival order.
                var type = JsonDocument.Parse(buffer.AsMemory(0, length)).RootElement.GetProperty("type").GetString()!;
                Received.Add(type);
                if (reply(type) is not { } messages)
                {
                    // Abort drops the connection without a close handshake, as a broken network
                    // would.
                    socket.Abort();
                    return;
                }
                // Replies go out as separate text messages in list order.
                foreach (var message in messages)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, timeout.Token);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling first ends a pending accept or receive. The exceptions this and the
            // closed listener cause are swallowed while waiting for the loop to end.
            await timeout.CancelAsync();
            listener.Close();
            try { await serving; } catch { }
        }
    }

    /// <summary>MicPen サーバーの代わり。1 回の要求を受けて、決まった応答を返す</summary>
    private sealed class ServerStandIn : IAsyncDisposable
    {
        private readonly HttpListener listener = new();
        private readonly Task serving;

        public ServerStandIn(HttpStatusCode status, string body)
        {
            var url = $"http://127.0.0.1:{FreePort()}/";
            listener.Prefixes.Add(url);
            listener.Start();
            // The MicPenServer under test reaches this listener through the URL delegate passed
            // here.
            Server = new MicPenServer(new HttpClient(), () => url);
            serving = ServeAsync(status, body);
        }

        public MicPenServer Server { get; }
        public string Path { get; private set; } = "";
        public string? Authorization { get; private set; }
        public string Body { get; private set; } = "";

        private async Task ServeAsync(HttpStatusCode status, string body)
        {
            // Waits up to twenty seconds for one request, then captures its path, header and body
            // before replying.
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Path = context.Request.Url!.AbsolutePath;
            Authorization = context.Request.Headers["Authorization"];
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                Body = await reader.ReadToEndAsync();
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            // Closing completes the response so the client's call can return.
            context.Response.Close();
        }

        public async ValueTask DisposeAsync()
        {
            listener.Close();
            try { await serving; } catch { }
        }
    }
}
