using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MicPen.Core;
using Microsoft.Win32;
using Xunit;

namespace MicPen.Tests;

public sealed class AccountTests
{
    [Fact]
    public async Task PasswordLogin_ReturnsTheTokenAndEmail()
    {
        // Only the password login path answers. Any other path gets 404.
        using var stand = new ServerStandIn((path, _) => path == "api/login/password"
            ? (200, """{"token":"tok-1","email":"user@example.com","active":true}""")
            : (404, "{}"));
        using var http = new HttpClient();

        var result = await stand.Server(http).LoginWithPasswordAsync("USER@example.com", "pass", "PC1");

        // The email is taken from the server reply, not from the input, which used different
        // capitals.
        Assert.Equal(new LoginResult("tok-1", "user@example.com", true), result);
        // The password reaches the server unchanged.
        Assert.Equal("pass", JsonNode.Parse(stand.Requests.Single().Body)!["password"]!.GetValue<string>());
    }

    [Fact]
    public async Task PasswordLogin_Refused_IsUnauthorized()
    {
        using var stand = new ServerStandIn((_, _) => (401, """{"error":"invalid_credentials"}"""));
        using var http = new HttpClient();

        var e = await Assert.ThrowsAsync<ServerException>(
            () => stand.Server(http).LoginWithPasswordAsync("user@example.com", "wrong", "PC1"));

        Assert.Equal(ServerErrorKind.Unauthorized, e.Kind);
    }

    [Fact]
    public async Task Sync_MergesAndWritesBack_AndRetriesAfterAnotherPcWroteFirst()
    {
        // version is the server's current version. A PUT whose base_version differs gets 409, and
        // a successful PUT raises version by one.
        var version = 1;
        JsonNode? stored = JsonSerializer.SerializeToNode(new SyncData { Vocabulary = ["B語"] });
        using var stand = new ServerStandIn((path, body) =>
        {
            // An empty body is treated as the GET.
            if (body.Length == 0)
            {
                return (200, new JsonObject { ["version"] = version, ["data"] = stored?.DeepClone() }.ToJsonString());
            }

            var put = JsonNode.Parse(body)!;
            if (put["base_version"]!.GetValue<int>() != version)
            {
                return (409, """{"error":"conflict"}""");
            }

            stored = put["data"]!.DeepClone();
            return (200, new JsonObject { ["version"] = ++version }.ToJsonString());
        });
        using var http = new HttpClient();
        var pcA = stand.Server(http);
        var pcB = stand.Server(http);
        var local = new SyncData { Vocabulary = ["A語"] };

        var remote = await pcA.GetSyncAsync("tok-a");
        var merged = SyncData.Merge(local, remote.Data!);
        // PC B writes first against version 1, which moves the server to 2. PC A's write, still
        // based on version 1, must then get 409.
        await pcB.PutSyncAsync("tok-b", remote.Version, new SyncData { Vocabulary = ["B語", "C語"] });
        var conflict = await Assert.ThrowsAsync<ServerException>(() => pcA.PutSyncAsync("tok-a", remote.Version, merged));
        Assert.Equal(409, conflict.Status);

        // AppController.SyncAsync の取り直し：読み直して合わせ、その版で書く
        remote = await pcA.GetSyncAsync("tok-a");
        // The re-read returns version 2, so this write succeeds and returns 3.
        Assert.Equal(3, await pcA.PutSyncAsync("tok-a", remote.Version, SyncData.Merge(merged, remote.Data!)));

        var final = await pcB.GetSyncAsync("tok-b");
        // A comes from the local data, B from the first read, and C from PC B's write. All three
        // must survive.
        Assert.Equal(["A語", "B語", "C語"], final.Data!.Vocabulary.Order());
    }

    [Fact]
    public async Task BrowserReturn_HandsOverItsCode_AndIsRedirected()
    {
        using var receiver = new LoginReceiver();
        // Redirects are not followed, so the test sees the 302 itself.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var arrived = receiver.WaitAsync(timeout.Token);

        // A stray favicon request gets 404 and must not end the wait for the code.
        using var favicon = await http.GetAsync($"http://127.0.0.1:{receiver.Port}/favicon.ico");
        Assert.Equal(HttpStatusCode.NotFound, favicon.StatusCode);
        Assert.False(arrived.IsCompleted);

        // Not awaited yet, because the reply only comes after RedirectAsync.
        var browser = http.GetAsync($"http://127.0.0.1:{receiver.Port}/?code=c0de&state=s");
        using var callback = await arrived;
        Assert.Equal("c0de", callback.Code);
        // Nothing is sent to this base address. It only builds the page URL.
        var page = new MicPenServer(http, () => "http://127.0.0.1:9").PageUrl("auth/done");
        await callback.RedirectAsync(page);

        using var response = await browser;
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(page, response.Headers.Location);
    }

    [Fact]
    public async Task WaitingForTheBrowser_EndsWhenCancelled()
    {
        using var receiver = new LoginReceiver();
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => receiver.WaitAsync(cancel.Token));
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public async Task Lock_StopsStandby_AndUnlockResumesOnlyWhatTheLockStopped(bool standbyOn, int expected)
    {
        // Expected is (1, 1) when standby was on and (0, 0) when it was off. The second unlock
        // must not resume a second time.
        var on = standbyOn;
        var (stops, resumes) = (0, 0);
        var guard = new StandbyLockGuard(
            () => on,
            () => { stops++; on = false; return Task.CompletedTask; },
            () => { resumes++; on = true; return Task.CompletedTask; });

        await guard.HandleAsync(SessionSwitchReason.SessionLock);
        await guard.HandleAsync(SessionSwitchReason.SessionUnlock);
        await guard.HandleAsync(SessionSwitchReason.SessionUnlock);

        Assert.Equal((expected, expected), (stops, resumes));
    }

    [Fact]
    public void Practice_RecordsHitsAndMisses_AndLevelsUp()
    {
        var data = new PracticeData();
        var book = new PracticeBook(null, data);
        var item = new PracticeItem("議事録", "議事録です");

        // The miss also counts as a try. With the 11 hits that follow, that makes 12 tries and 11
        // hits, and a trailing "。" still counts as a hit.
        var miss = book.Record(item, "技術力です");
        for (var i = 0; i < 11; i++)
        {
            book.Record(item, "議事録です。");
        }

        Assert.False(miss.Hit);
        Assert.Equal(2, book.Level);
        Assert.Equal((12, 11, true), (book.Words[0].Tries, book.Words[0].Hits, book.Words[0].LastHit));

        // PracticeBook は台帳をこの形の JSON で保存し、読み戻す
        var reloaded = new PracticeBook(null, JsonSerializer.Deserialize<PracticeData>(JsonSerializer.Serialize(data)));
        // Experience and try counts must survive the JSON round trip unchanged.
        Assert.Equal((33, 12), (reloaded.Exp, reloaded.Words[0].Tries));
    }

    [Fact]
    public async Task AdminReporter_SendsOncePerKeyWithinItsWindow_AndAgainAfterResolve()
    {
        using var stand = new ServerStandIn((_, _) => (200, "{}"));
        using var http = new HttpClient();
        var now = DateTimeOffset.Now;
        // The clock is read through now, so the repeat window can be passed without waiting.
        var reporter = new AdminReporter(new AdminNotifier(http, () => null), stand.Server(http), () => "tok", () => now);
        var notice = new AdminNotice("題", "本文");

        var sent = new List<bool> { await reporter.ReportAsync("k", ReportKinds.Other, "詳細", notice) };
        sent.Add(await reporter.ReportAsync("k", ReportKinds.Other, "詳細", notice));
        reporter.Resolve("k");
        sent.Add(await reporter.ReportAsync("k", ReportKinds.Other, "詳細", notice));
        now += reporter.RepeatAfter;
        sent.Add(await reporter.ReportAsync("k", ReportKinds.Other, "詳細", notice));

        // The second report falls inside the window and is held back. Resolve clears the key, so
        // the third is sent, and the fourth is sent once RepeatAfter has passed.
        Assert.Equal([true, false, true, true], sent);
        Assert.Equal(3, stand.Requests.Count(r => r.Path == "api/report"));
    }

    [Fact]
    public async Task AdminNotifier_PostsTheNoticeToItsSettingsAddress()
    {
        using var stand = new ServerStandIn((_, _) => (200, "{}"));
        using var http = new HttpClient();
        var notifier = new AdminNotifier(http, () => stand.Url + "micpen-alerts");
        // With no login token, the report reaches only the notifier.
        var reporter = new AdminReporter(notifier, stand.Server(http), () => null);

        Assert.True(await reporter.ReportAsync("k", ReportKinds.Other, "詳細", new AdminNotice("題", "本文", 4)));

        var request = stand.Requests.Single();
        var body = JsonNode.Parse(request.Body)!;
        // The notifier posts to the root, with the last part of its address carried as topic in
        // the body.
        Assert.Equal(("", "micpen-alerts", "題", 4), (request.Path, (string)body["topic"]!, (string)body["title"]!, (int)body["priority"]!));
    }

    [Fact]
    public async Task UsageReporter_ReportsTheSecondsUsed()
    {
        using var stand = new ServerStandIn((_, _) => (200, """{"usage":{"month_seconds":120,"month_limit_seconds":600}}"""));
        using var http = new HttpClient();
        var usage = new UsageReporter(stand.Server(http), () => "tok");

        var status = await usage.ReportAsync(12.345);

        // Seconds are sent with two decimals, so 12.345 arrives as 12.34.
        Assert.Equal(12.34, (double)JsonNode.Parse(stand.Requests.Single().Body)!["seconds"]!);
        Assert.Equal(120, status!.MonthSeconds);
    }

    [Fact]
    public async Task UsageReporter_KeepsWhatFailed_AndSendsItWithTheNext()
    {
        // The first report gets 503 and is kept. The second sends 5 + 2 = 7, after which nothing
        // is pending.
        var answers = new Queue<int>([503, 200]);
        using var stand = new ServerStandIn((_, _) => (answers.Dequeue(), "{}"));
        using var http = new HttpClient();
        var usage = new UsageReporter(stand.Server(http), () => "tok");

        await usage.ReportAsync(5);
        await usage.ReportAsync(2);

        Assert.Equal([5d, 7d], stand.Requests.Select(r => (double)JsonNode.Parse(r.Body)!["seconds"]!));
        Assert.Equal(0, usage.Pending);
    }
}

/// <summary>AppPaths.LogsDir を差し替えるテストは、このまとまりで順に走らせる</summary>
[Collection("AppPaths")]
public sealed class LogBundleTests
{
    [Fact]
    public void LogBundle_KeepsTheNewestLogUnderItsCap_AndHoldsNoToken()
    {
        var dir = Path.Combine(Path.GetTempPath(), "micpen-logs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var previous = AppPaths.LogsDir;
        // LogsDir is static, which is why these tests run in the AppPaths collection.
        AppPaths.LogsDir = dir;
        try
        {
            var old = Path.Combine(dir, "MicPen-20240101.log");
            var newest = Path.Combine(dir, "MicPen-20240102.log");
            File.WriteAllText(old, "いちばん古い行\n");
            File.WriteAllLines(newest, Enumerable.Range(0, 5000).Select(i => $"行 {i} {Guid.NewGuid()}"));
            // The write times decide which file is newest, whatever the file names say.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-1));
            File.SetLastWriteTimeUtc(newest, DateTime.UtcNow.AddDays(1));
            var settings = new AppSettings { LoginEmail = "user@example.com", LoginTokenProtected = "SECRET-TOKEN" };

            // The 5000 lines exceed the 16 KiB cap. The bundle must keep the end of the newest
            // file and drop its first lines and the older file.
            var bundle = LogBundle.Create(LogBundleInfo.From(settings, true, false, true, false), null, 16 * 1024);

            using var gzip = new GZipStream(new MemoryStream(bundle), CompressionMode.Decompress);
            var text = new StreamReader(gzip, Encoding.UTF8).ReadToEnd();
            Assert.True(bundle.Length <= 16 * 1024, $"{bundle.Length} バイト");
            Assert.Contains("行 4999 ", text);
            Assert.DoesNotContain("行 0 ", text);
            Assert.DoesNotContain("いちばん古い行", text);
            Assert.DoesNotContain("SECRET-TOKEN", text);
        }
        finally
        {
            AppPaths.LogsDir = previous;
            Directory.Delete(dir, true);
        }
    }
}

/// <summary>このPCの中だけに立てる、MicPen サーバーの代わり。30 秒で自分から止まる</summary>
internal sealed class ServerStandIn : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly CancellationTokenSource stop = new(TimeSpan.FromSeconds(30));
    private readonly List<(string Path, string Body)> requests = [];

    public ServerStandIn(Func<string, string, (int Status, string Json)> answer)
    {
        // Port 0 lets the system pick a free port. The probe is released so HttpListener can take
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    // The wait ends when stop fires, after 30 seconds or on Dispose. The resulting
                    // exception ends the loop.
                    var context = await listener.GetContextAsync().WaitAsync(stop.Token);
                    var path = context.Request.Url!.AbsolutePath.TrimStart('/');
                    var body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
                    // The loop adds from a pool thread while the test reads Requests, so both
                    // sides lock.
                    lock (requests)
                    {
                        requests.Add((path, body));
                    }

                    var (status, json) = answer(path, body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // 止めたとき
            }
            finally
            {
                listener.Close();
            }
        });
    }

    public string Url { get; }

    public IReadOnlyList<(string Path, string Body)> Requests
    {
        get
        {
            lock (requests)
            {
                // A copy is returned, so later requests do not change what the caller holds.
                return [.. requests];
            }
        }
    }

    public MicPenServer Server(HttpClient http) => new(http, () => Url) { RequestTimeout = TimeSpan.FromSeconds(10) };

    public void Dispose() => stop.Cancel();
}
