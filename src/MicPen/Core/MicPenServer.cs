/*
 * Wraps the MicPen server's HTTP API for login, account, sync, dictation support and log upload,
 * and turns every reply into plain result records or a ServerException. Each public call builds
 * its request through CreateRequest, which reads the base address from the baseUrl delegate on
 * every call, so a changed setting applies to the next request. JSON calls go through
 * SendJsonAsync, while transcription and log upload attach their own multipart content. All
 * requests end in SendAsync, which applies a per-call timeout linked to the caller's token, reads
 * the body, and converts transport failures, error statuses and non-object bodies into
 * ServerException. The RequestPurpose each public method passes decides which user-facing text an
 * error gets, and the returned JsonDocument is disposed by that method once its fields are copied
 * out.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MicPen.Core;

/// <summary>
/// MicPen サーバーとの通信。
///
/// サーバーの形は「サーバーの仕様書（サーバーの取扱説明書）」に書いてある。
///
/// MicPenServer は入力欄もウィンドウも知らない。決まったことだけをする。
/// </summary>
public sealed class MicPenServer(HttpClient http, Func<string> baseUrl)
{
    /// <summary>
    /// 設定が空のときの送り先。
    /// </summary>
    public const string DefaultUrl = "https://dictation-service.example";

    /// <summary>失敗したときの表示は、ここに集めてある。呼ぶ側はすくうだけにする。</summary>
    public const string LoginExpiredMessage = "ログインが切れました。設定画面から、もう一度ログインしてください。";
    /// <summary>
    /// ToException maps a 403 to this text whenever the error code is anything other than
    /// quota_exceeded, and ignores any message the server sends.
    /// </summary>
    public const string NotSubscribedMessage = "契約が確認できません。会員ページで確認してください。";
    /// <summary>
    /// Fallback for a 403 with error quota_exceeded; a non-blank server message replaces it.
    /// </summary>
    public const string QuotaExceededMessage = "使えるポイントを使い切りました。会員ページで確認してください。";
    /// <summary>
    /// Used for every Dictation-purpose failure that is a timeout, a failed body read, a 429 or a
    /// 5xx, whatever message the server sent.
    /// </summary>
    public const string UnavailableMessage = "音声入力が一時的に使えません。しばらくしてからお試しください。";
    /// <summary>
    /// Used when sending throws HttpRequestException for any purpose, and when reading the body
    /// fails for a non-Dictation purpose.
    /// </summary>
    public const string ConnectionFailedMessage = "サーバーにつながりませんでした。インターネットの接続を確認してください。";

    /// <summary>
    /// Default limit for account calls; SendAsync applies it with CancelAfter on top of the
    /// caller's token, covering both the send and the body read.
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Only CreateRealtimeKeyAsync uses this limit.
    /// </summary>
    public TimeSpan KeyTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Only SendLogsAsync uses this limit.
    /// </summary>
    public TimeSpan LogsTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// 開く送り先を組む。設定の値は途中のことがあるので、ここで確かめる。
    /// </summary>
    public Uri PageUrl(string path = "") => new(BaseUri(), path);

    // ログイン

    public async Task SendCodeAsync(string email, CancellationToken cancellationToken = default)
    {
        // The parsed reply is disposed at once; only success matters, and any failure arrives as
        // ServerException from SendAsync.
        using var _ = await SendJsonAsync(HttpMethod.Post, "api/login/code",
            token: null, new JsonObject { ["email"] = email }, RequestTimeout, RequestPurpose.Account, cancellationToken);
        Log.Info("ログインのコードを送ってもらいました");
    }

    public async Task<LoginResult> LoginWithPasswordAsync(string email, string password, string device,
        CancellationToken cancellationToken = default)
    {
        var body = new JsonObject { ["email"] = email, ["password"] = password, ["device"] = device };
        using var doc = await SendJsonAsync(HttpMethod.Post, "api/login/password",
            token: null, body, RequestTimeout, RequestPurpose.Account, cancellationToken);
        // RequiredString throws Unexpected if token is missing or empty; email falls back to the
        // address the caller passed; active is true only for a JSON true, so false, a string
        // "true" or an absent field all give false.
        var r = doc.RootElement;
        var result = new LoginResult(
            RequiredString(r, "token"),
            OptionalString(r, "email") ?? email,
            r.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.True);
        // Only the subscription state is logged, not the token or the email.
        Log.Info("パスワードでログインしました（契約は" + (result.Active ? "有効" : "無効") + "）");
        return result;
    }

    public async Task<LoginResult> VerifyAsync(string email, string code, string device,
        CancellationToken cancellationToken = default)
    {
        var body = new JsonObject { ["email"] = email, ["code"] = code, ["device"] = device };
        using var doc = await SendJsonAsync(HttpMethod.Post, "api/login/verify",
            token: null, body, RequestTimeout, RequestPurpose.Account, cancellationToken);
        var r = doc.RootElement;
        // Built the same way as in LoginWithPasswordAsync, from the reply to the code check.
        var result = new LoginResult(
            RequiredString(r, "token"),
            OptionalString(r, "email") ?? email,
            r.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.True);
        Log.Info("ログインしました（契約は" + (result.Active ? "有効" : "無効") + "）");
        return result;
    }

    /// <summary>
    /// 使えるログインの手段。ブラウザを開くのは、
    /// この結果を受け取った今の画面の仕事であり、ここではない。
    /// </summary>
    public async Task<IReadOnlyList<string>> GetLoginProvidersAsync(
        CancellationToken cancellationToken = default)
    {
        // Sent without a token and without a body.
        using var doc = await SendJsonAsync(HttpMethod.Get, "api/login/providers",
            token: null, body: null, RequestTimeout, RequestPurpose.Account, cancellationToken);
        // A missing or non-array providers field gives an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("providers", out var list)
            || list.ValueKind != JsonValueKind.Array) return [];
        // Non-string entries are dropped first, so GetString cannot return null in the Select.
        return [.. list.EnumerateArray()
            .Where(p => p.ValueKind == JsonValueKind.String)
            .Select(p => p.GetString()!)];
    }

    /// <summary>
    /// ブラウザで開いてもらう、ソーシャルログインの送り先。
    /// 呼びかけのかたちは、サーバーの仕様書のとおりに決めておく。
    /// </summary>
    public Uri SocialLoginUrl(string provider, string session, int port) =>
        PageUrl($"auth/{Uri.EscapeDataString(provider)}?app={Uri.EscapeDataString(session)}"
            + $"&port={port.ToString(System.Globalization.CultureInfo.InvariantCulture)}");

    /// <summary>
    /// ブラウザでのログインが済んだかを聞く。code があれば一緒に送る（サーバーの仕様書を参照）。
    /// </summary>
    public async Task<SocialLoginPoll> PollSocialLoginAsync(
        string session, string device, string? code = null,
        CancellationToken cancellationToken = default)
    {
        var body = new JsonObject { ["session"] = session, ["device"] = device };
        // code is added only when given, so the same endpoint serves a plain status poll and one
        // that hands over a code.
        if (code != null) body["code"] = code;
        using var doc = await SendJsonAsync(HttpMethod.Post, "api/login/social",
            token: null, body, RequestTimeout, RequestPurpose.Account, cancellationToken);
        var r = doc.RootElement;
        // A reply without a string status is treated as pending.
        var status = OptionalString(r, "status") ?? "pending";
        // Only the exact string ok counts as finished; every other status comes back with a null
        // result and the server's message, leaving its meaning to the caller.
        if (status == "ok")
        {
            // Email falls back to an empty string because this flow has no address from the
            // caller.
            var ok = new LoginResult(
                RequiredString(r, "token"),
                OptionalString(r, "email") ?? "",
                r.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.True);
            Log.Info("ブラウザでログインしました（契約は" + (ok.Active ? "有効" : "無効") + "）");
            return new SocialLoginPoll(status, ok, null);
        }
        return new SocialLoginPoll(status, null, OptionalString(r, "message"));
    }

    public async Task<AccountStatus> GetAccountAsync(string token, CancellationToken cancellationToken = default)
    {
        using var doc = await SendJsonAsync(HttpMethod.Get, "api/me",
            token, body: null, RequestTimeout, RequestPurpose.Account, cancellationToken);
        var r = doc.RootElement;
        // Every field is optional: missing strings become empty, missing or unreadable times and
        // usage become null, so a sparse reply still yields an AccountStatus.
        return new AccountStatus(
            OptionalString(r, "email") ?? "",
            r.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.True,
            OptionalString(r, "status") ?? "",
            ReadTime(r, "current_period_end"),
            ReadUsage(r),
            OptionalString(r, "plan") ?? "",
            ReadTime(r, "cancel_at"));
    }

    /// <summary>
    /// Reads a string with the invariant culture and treats a value with no offset as UTC; a
    /// non-string or unparsable value gives null instead of an error.
    /// </summary>
    private static DateTimeOffset? ReadTime(JsonElement root, string name) =>
        OptionalString(root, name) is { } s
        && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : (DateTimeOffset?)null;

    /// <summary>
    /// Web 側の会員ページを開く一回きりの送り先。
    /// 送り先はコードと同じくらい秘密の扱いで、中身はログに書かない。
    /// </summary>
    public async Task<Uri> AccountLinkAsync(string token, CancellationToken cancellationToken = default)
    {
        using var doc = await SendJsonAsync(HttpMethod.Post, "api/account/link",
            token, body: null, RequestTimeout, RequestPurpose.Account, cancellationToken);
        // The url must be a non-empty string; it is returned without being logged.
        return new Uri(RequiredString(doc.RootElement, "url"));
    }

    public async Task LogoutAsync(string token, CancellationToken cancellationToken = default)
    {
        // Needs the token so the server knows which session to end.
        using var _ = await SendJsonAsync(HttpMethod.Post, "api/logout",
            token, body: null, RequestTimeout, RequestPurpose.Account, cancellationToken);
        Log.Info("サーバーでログアウトしました");
    }

    /// <summary>
    /// Shared by FindMisheardAsync and GetJobWordsAsync.
    /// </summary>
    public TimeSpan MisheardTimeout { get; init; } = TimeSpan.FromSeconds(90);

    /// <summary>
    /// 自分の文から「取り違え」を探してもらう。知っている用語を一緒に送ると、判定しやすくなる。
    /// </summary>
    public async Task<IReadOnlyList<(string Heard, string Intended, int Line)>> FindMisheardAsync(
        string token, IReadOnlyList<string> sentences, IReadOnlyList<string>? knownTerms = null,
        CancellationToken cancellationToken = default)
    {
        var body = new JsonArray();
        // Sentences are sent as a JSON array in the given order.
        foreach (var s in sentences) body.Add(s);
        var request = new JsonObject { ["sentences"] = body };
        // known_terms is left out entirely when null or empty, rather than sent as an empty array.
        if (knownTerms != null && knownTerms.Count > 0)
        {
            var terms = new JsonArray();
            foreach (var w in knownTerms) terms.Add(w);
            request["known_terms"] = terms;
        }
        using var doc = await SendJsonAsync(HttpMethod.Post, "api/misheard",
            token, request, MisheardTimeout, RequestPurpose.Account, cancellationToken);
        // A missing or non-array suspects field gives an empty list.
        if (!doc.RootElement.TryGetProperty("suspects", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return [];
        return [.. arr.EnumerateArray()
            .Where(s => s.ValueKind == JsonValueKind.Object)
            .Select(s =>
            {
                // line must be a JSON number that fits Int32; a fractional or out-of-range number
                // becomes 0, which the last filter removes.
                var line = s.TryGetProperty("line", out var v)
                    && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
                return (Heard: OptionalString(s, "heard") ?? "",
                        Intended: OptionalString(s, "intended") ?? "",
                        Line: line);
            })
            .Where(s => s.Intended.Length > 0 && s.Line > 0)];
    }

    /// <summary>
    /// いま開いている仕事に出てきそうな言葉を、サーバーから聞く（サーバーの仕様書を参照）。
    /// </summary>
    public async Task<IReadOnlyList<string>> GetJobWordsAsync(
        string token, string job, CancellationToken cancellationToken = default)
    {
        var request = new JsonObject { ["job"] = job };
        using var doc = await SendJsonAsync(HttpMethod.Post, "api/job-words",
            token, request, MisheardTimeout, RequestPurpose.Account, cancellationToken);
        if (!doc.RootElement.TryGetProperty("words", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return [];
        // Each word is trimmed, kept only when 1 to MaxWordLength characters long, and
        // deduplicated ordinally after trimming, so " foo" and "foo" count once; at most
        // MaxVocabulary words survive, in the server's order.
        return [.. arr.EnumerateArray()
            .Where(w => w.ValueKind == JsonValueKind.String)
            .Select(w => w.GetString()!.Trim())
            .Where(w => w.Length > 0 && w.Length <= AppSettings.MaxWordLength)
            .Distinct(StringComparer.Ordinal)
            .Take(AppSettings.MaxVocabulary)];
    }

    /// <summary>
    /// Only RestyleAsync uses this limit.
    /// </summary>
    public TimeSpan RestyleTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>文体を変える。</summary>
    public async Task<string> RestyleAsync(string token, string text, string style, int level,
        CancellationToken cancellationToken = default)
    {
        // level is sent as a JSON number.
        var request = new JsonObject { ["text"] = text, ["style"] = style, ["level"] = level };
        using var doc = await SendJsonAsync(HttpMethod.Post, "api/restyle",
            token, request, RestyleTimeout, RequestPurpose.Account, cancellationToken);
        // A missing text gives an empty string, so an empty result looks the same as a missing
        // one.
        return OptionalString(doc.RootElement, "text") ?? "";
    }

    /// <summary>
    /// 別の端末と揃えておくためのデータを取る。
    /// </summary>
    public async Task<SyncState> GetSyncAsync(string token, CancellationToken cancellationToken = default)
    {
        using var doc = await SendJsonAsync(HttpMethod.Get, "api/sync",
            token, body: null, RequestTimeout, RequestPurpose.Account, cancellationToken);
        var r = doc.RootElement;
        // A missing version reads as 0, as does a number that does not fit Int32.
        var version = r.TryGetProperty("version", out var v) && v.TryGetInt32(out var n) ? n : 0;
        SyncData? data = null;
        // data stays null unless it is a JSON object; an object that does not fit SyncData becomes
        // an Unexpected ServerException with status 0 that wraps the JsonException.
        if (r.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object)
        {
            try { data = JsonSerializer.Deserialize<SyncData>(d); }
            catch (JsonException ex)
            {
                throw new ServerException(ServerErrorKind.Unexpected, "同期のデータを読めませんでした。", 0, null, null, ex);
            }
        }
        return new SyncState(version, data);
    }

    /// <summary>送る前の版を base_version にして送る。</summary>
    public async Task<int> PutSyncAsync(string token, int baseVersion, SyncData data,
        CancellationToken cancellationToken = default)
    {
        // base_version carries the version the caller last had, so the server can compare it with
        // its own.
        var request = new JsonObject
        {
            ["base_version"] = baseVersion,
            ["data"] = JsonSerializer.SerializeToNode(data),
        };
        using var doc = await SendJsonAsync(HttpMethod.Post, "api/sync",
            token, request, RequestTimeout, RequestPurpose.Account, cancellationToken);
        // Without a version in the reply the server is assumed to have advanced by one; a base of
        // 7 gives 8.
        return doc.RootElement.TryGetProperty("version", out var v) && v.TryGetInt32(out var n)
            ? n : baseVersion + 1;
    }

    // 文字起こし

    public async Task<RealtimeKey> CreateRealtimeKeyAsync(string token, CancellationToken cancellationToken = default)
    {
        // Start tick for the elapsed milliseconds in the log below.
        var started = Environment.TickCount64;
        using var doc = await SendJsonAsync(HttpMethod.Post, "api/realtime/key",
            token, body: null, KeyTimeout, RequestPurpose.Dictation, cancellationToken);
        var r = doc.RootElement;
        // expires_at is read as whole Unix seconds; if it is missing the call fails with
        // Unexpected.
        if (!r.TryGetProperty("expires_at", out var expires) || !expires.TryGetInt64(out var unix))
            throw Unexpected("api/realtime/key の応答に expires_at がありません");

        var key = new RealtimeKey(RequiredString(r, "value"), DateTimeOffset.FromUnixTimeSeconds(unix));
        // Logs elapsed time and remaining lifetime but not the key value; a key expiring 60
        // seconds from now logs about 60.
        Log.Info($"リアルタイム変換の鍵を受け取りました（{Environment.TickCount64 - started} ms、"
            + $"あと {(key.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds:0} 秒使えます）");
        return key;
    }

    /// <summary>音声をまとめて送り、文字にしてもらう。時間は区切らない――形式はサーバーの仕様書（形式・制限）を参照。</summary>
    public async Task<string> TranscribeAsync(string token, HttpContent form, CancellationToken cancellationToken = default)
    {
        // Built directly because the body is multipart content from the caller, not JSON.
        using var request = CreateRequest(HttpMethod.Post, "api/transcribe", token);
        // Disposing the request when this method returns also disposes the form the caller passed
        // in.
        request.Content = form;
        // default is a null TimeSpan?, so SendAsync sets no CancelAfter; only the caller's token
        // and any timeout of the HttpClient itself limit the upload.
        using var doc = await SendAsync(request, default, RequestPurpose.Dictation, cancellationToken);
        // A missing text is an error here, while an empty string text is returned as is.
        return OptionalString(doc.RootElement, "text") ?? throw Unexpected("api/transcribe の応答に text がありません");
    }

    /// <summary>ポイントを差し引いたあとの使用状況を返す。</summary>
    public async Task<UsageStatus?> ReportUsageAsync(string token, double seconds, CancellationToken cancellationToken = default)
    {
        var body = new JsonObject { ["seconds"] = seconds };
        using var doc = await SendJsonAsync(HttpMethod.Post, "api/usage",
            token, body, RequestTimeout, RequestPurpose.Account, cancellationToken);
        // Null when usage is missing or incomplete; see ReadUsage.
        return ReadUsage(doc.RootElement);
    }

    /// <summary>
    /// 知らせを送る。token を渡したときだけ、誰が送ったかをサーバーが知る。
    /// </summary>
    public async Task ReportAsync(string? token, string kind, string detail,
        CancellationToken cancellationToken = default)
    {
        // detail is cut to MaxReportDetail UTF-16 code units, so a longer one loses its tail.
        if (detail.Length > MaxReportDetail) detail = detail[..MaxReportDetail];
        // token may be null, and then CreateRequest adds no Authorization header.
        using var _ = await SendJsonAsync(HttpMethod.Post, "api/report",
            token, new JsonObject { ["kind"] = kind, ["detail"] = detail },
            RequestTimeout, RequestPurpose.Account, cancellationToken);
    }

    // ログを送る

    private const int MaxReportDetail = 500;
    /// <summary>
    /// MaxLogsDevice and MaxLogsNote are applied by Shorten after trimming, counted in UTF-16 code
    /// units.
    /// </summary>
    private const int MaxLogsDevice = 100;
    private const int MaxLogsNote = 500;

    /// <summary>
    /// ログ一式を送る。答えには、連絡する人に伝える受付番号が入っている。
    /// </summary>
    public async Task<string> SendLogsAsync(string? token, byte[] logs, string device,
        string? note = null, CancellationToken cancellationToken = default)
    {
        // The form holds one gzip file part plus text fields; field names and the file name are
        // quoted by hand through Quote.
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(logs);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = Quote("file"),
            FileName = Quote("logs.txt.gz"),
        };
        form.Add(file);
        // device is trimmed and then cut to MaxLogsDevice characters.
        AddField(form, "device", Shorten(device.Trim(), MaxLogsDevice));
        AddField(form, "app_version", Version);
        // note is sent only when it has non-whitespace text, trimmed and cut to MaxLogsNote
        // characters.
        if (!string.IsNullOrWhiteSpace(note)) AddField(form, "note", Shorten(note.Trim(), MaxLogsNote));

        using var request = CreateRequest(HttpMethod.Post, "api/logs", token);
        request.Content = form;
        // The Logs purpose selects the log-specific texts for 429 and 413 in ToException.
        using var doc = await SendAsync(request, LogsTimeout, RequestPurpose.Logs, cancellationToken);
        // receipt must be a non-empty string, or the call fails with Unexpected.
        var receipt = RequiredString(doc.RootElement, "receipt");
        // Size is logged in whole kilobytes; 3072 bytes prints 3.
        Log.Info($"ログを送りました（受付番号 {receipt}、{logs.Length / 1024.0:0} KB、"
            + $"{(token != null ? "ログイン中" : "ログインなし")}）");
        return receipt;
    }

    // 道筋

    /// <summary>
    /// 設定のサーバーの URL を確かめる。空なら DefaultUrl を使う。
    /// </summary>
    private Uri BaseUri()
    {
        // Null, empty or whitespace-only settings fall back to DefaultUrl.
        var text = baseUrl()?.Trim();
        if (string.IsNullOrEmpty(text)) text = DefaultUrl;
        // Trailing slashes collapse to exactly one, so relative paths append instead of replacing
        // the last segment: a base ending in /app becomes /app/, and api/me then resolves under
        // /app/ rather than replacing app. Only http and https pass.
        if (!Uri.TryCreate(text.TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http"))
        {
            // The bad value goes to the log; the user sees only a general message, thrown from
            // CreateRequest before any request is sent.
            Log.Warn("【管理者向け】設定のサーバーの URL が正しくありません: " + text);
            throw new ServerException(ServerErrorKind.Unexpected, "サーバーの設定が正しくありません。管理者にお問い合わせください。");
        }
        return uri;
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path, string? token)
    {
        // path is relative and resolved against the checked base address.
        var request = new HttpRequestMessage(method, new Uri(BaseUri(), path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("MicPen", Version));
        // A null token means no Authorization header at all.
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>body が null のときは空の body。</summary>
    private async Task<JsonDocument> SendJsonAsync(HttpMethod method, string path, string? token,
        JsonObject? body, TimeSpan timeout, RequestPurpose purpose, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, path, token);
        // With a null body no content is set, so GET and body-less POST requests send nothing.
        if (body != null)
        {
            // JsonOptions keeps non-ASCII text literal; the content type is then replaced to name
            // utf-8 as the charset.
            request.Content = new StringContent(body.ToJsonString(JsonOptions), Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }
        return await SendAsync(request, timeout, purpose, cancellationToken);
    }

    private async Task<JsonDocument> SendAsync(HttpRequestMessage request, TimeSpan? timeout,
        RequestPurpose purpose, CancellationToken cancellationToken)
    {
        // Only the path, without the query, is used in log lines.
        var path = request.RequestUri!.AbsolutePath;
        // Cancelled by either the caller or the timeout; the catch filters below tell the two
        // apart by checking the caller's own token.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A null timeout leaves only the caller's token in charge.
        if (timeout is { } t) timeoutSource.CancelAfter(t);

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, timeoutSource.Token);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw; // ユーザーの操作。エラーではない
        }
        catch (OperationCanceledException ex)
        {
            // Any other cancellation is taken as the timeout firing and reported as Unavailable
            // with status 0.
            Log.Warn("サーバーから応答がありませんでした: " + path);
            throw new ServerException(ServerErrorKind.Unavailable,
                purpose == RequestPurpose.Dictation ? UnavailableMessage : "サーバーから応答がありませんでした。しばらくしてからお試しください。",
                0, null, null, ex);
        }
        catch (HttpRequestException ex)
        {
            // Transport failures such as refused connections surface here as HttpRequestException.
            Log.Warn("サーバーにつながりませんでした: " + path, ex);
            throw new ServerException(ServerErrorKind.Unavailable, ConnectionFailedMessage, 0, null, null, ex);
        }

        using (response)
        {
            string text;
            // The same timeout source is reused, so the limit covers sending and reading together.
            try { text = await response.Content.ReadAsStringAsync(timeoutSource.Token); }
            catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException) && !cancellationToken.IsCancellationRequested)
            {
                // The filter lets a caller cancellation pass through as
                // OperationCanceledException; other exception types are not caught here.
                Log.Warn("サーバーの応答を受け取りきれませんでした: " + path, ex);
                throw new ServerException(ServerErrorKind.Unavailable,
                    purpose == RequestPurpose.Dictation ? UnavailableMessage : ConnectionFailedMessage,
                    0, null, null, ex);
            }

            // Error statuses are converted from the body already read, before any JSON check.
            if (!response.IsSuccessStatusCode) throw ToException(path, response, text, purpose);

            try
            {
                // 中身のない 204 の解析に失敗したように見せない。
                var doc = JsonDocument.Parse(text.Length == 0 ? "{}" : text);
                // Only an object root is returned, and the caller owns and disposes it; an array
                // or scalar is disposed and falls through to Unexpected.
                if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
                doc.Dispose();
            }
            catch (JsonException) { }
            throw Unexpected($"{path} の応答が JSON ではありません（{(int)response.StatusCode}、{text.Length} 文字）");
        }
    }

    private static ServerException ToException(string path, HttpResponseMessage response, string body,
        RequestPurpose purpose)
    {
        // Retry-After may be a delta or a date; a date becomes its distance from now, and a past
        // date gives a negative span that the 429 text below raises to at least 1 second.
        var status = (int)response.StatusCode;
        var (error, message) = ReadError(body);
        var retryAfter = response.Headers.RetryAfter?.Delta
            ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : (TimeSpan?)null);

        Log.Warn($"サーバーがエラーを返しました: {path} {status} {error} {message}");

        // A 403 splits on the error code; any other status of 500 or more is Unavailable; anything
        // else unmatched, such as 404 or 409, is Unexpected.
        var kind = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => ServerErrorKind.Unauthorized,
            HttpStatusCode.Forbidden => error == "quota_exceeded"
                ? ServerErrorKind.QuotaExceeded : ServerErrorKind.NotSubscribed,
            HttpStatusCode.BadRequest => ServerErrorKind.BadRequest,
            HttpStatusCode.RequestEntityTooLarge => ServerErrorKind.TooLarge,
            HttpStatusCode.TooManyRequests => ServerErrorKind.TooManyRequests,
            var s when (int)s >= 500 => ServerErrorKind.Unavailable,
            _ => ServerErrorKind.Unexpected,
        };

        // A non-blank server message replaces the fallback text for most kinds, but Unauthorized,
        // NotSubscribed and Dictation-purpose Unavailable or TooManyRequests always use the fixed
        // texts. For a 429 with a Retry-After date 2.3 seconds ahead, the wait is rounded up to 3
        // seconds.
        var text = kind switch
        {
            ServerErrorKind.Unauthorized => LoginExpiredMessage,
            ServerErrorKind.NotSubscribed => NotSubscribedMessage,
            ServerErrorKind.QuotaExceeded =>
                message ?? QuotaExceededMessage,
            ServerErrorKind.TooManyRequests => purpose switch
            {
                RequestPurpose.Dictation => UnavailableMessage,
                RequestPurpose.Logs => message ?? "ログを送った回数が多すぎます。時間をおいてから、もう一度お試しください。",
                _ => message ?? (retryAfter is { } wait
                    ? $"続けて試した回数が多すぎます。{Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds))} 秒ほどたってから、もう一度お試しください。"
                    : "続けて試した回数が多すぎます。しばらくしてから、もう一度お試しください。"),
            },
            ServerErrorKind.Unavailable => purpose == RequestPurpose.Dictation
                ? UnavailableMessage : message ?? "サーバーで問題が起きました。しばらくしてからお試しください。",
            ServerErrorKind.TooLarge => message ?? (purpose == RequestPurpose.Logs
                ? "ログが大きすぎて送れませんでした。" : "音声が長すぎて送れませんでした。"),
            ServerErrorKind.BadRequest => message ?? error switch
            {
                "invalid_email" => "メールアドレスの形が正しくありません。",
                "code_invalid" => "コードが違うか、期限が切れています。",
                _ => "送った内容が正しくありません。",
            },
            _ => message ?? $"サーバーがエラーを返しました（{status}）。",
        };

        // Status, error code and retry delay are kept on the exception for callers to inspect.
        return new ServerException(kind, text, status, error, retryAfter);
    }

    private static (string? Error, string? Message) ReadError(string body)
    {
        try
        {
            // Any body that is not a JSON object, including an empty one, gives (null, null).
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null);
            var message = OptionalString(doc.RootElement, "message");
            // A whitespace-only message becomes null so the fallback text applies; the error code
            // is not trimmed.
            return (OptionalString(doc.RootElement, "error"),
                    string.IsNullOrWhiteSpace(message) ? null : message.Trim());
        }
        catch (JsonException) { return (null, null); }
    }

    /// <summary>うまく読めないときは null。</summary>
    private static UsageStatus? ReadUsage(JsonElement root)
    {
        // Accepts only JSON numbers; strings and null give null.
        double? Number(JsonElement parent, string name) =>
            parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        if (!root.TryGetProperty("usage", out var u) || u.ValueKind != JsonValueKind.Object) return null;
        // Both monthly values are required; the daily ones default to 0, so a reply with only
        // month_seconds 120 and month_limit_seconds 3600 gives a day usage and day limit of 0.
        if (Number(u, "month_seconds") is not { } monthSeconds
            || Number(u, "month_limit_seconds") is not { } monthLimit) return null;
        return new UsageStatus(monthSeconds, monthLimit,
            Number(u, "day_seconds") ?? 0, Number(u, "day_limit_seconds") ?? 0);
    }

    private static void AddField(MultipartFormDataContent form, string name, string value)
    {
        // Each text field is its own part with a quoted form-data name.
        var content = new StringContent(value);
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = Quote(name) };
        form.Add(content);
    }

    /// <summary>
    /// Wraps the value in double quotes without escaping; only fixed literal names are passed here.
    /// </summary>
    private static string Quote(string value) => "\"" + value + "\"";

    /// <summary>
    /// Counts UTF-16 code units.
    /// </summary>
    private static string Shorten(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>
    /// Gives null for a missing field or a non-string value, including numbers and JSON null; an
    /// empty string is returned as is.
    /// </summary>
    private static string? OptionalString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Unlike OptionalString, an empty string counts as missing.
    /// </summary>
    private static string RequiredString(JsonElement root, string name) =>
        OptionalString(root, name) is { Length: > 0 } s ? s : throw Unexpected("サーバーの応答に " + name + " がありません");

    /// <summary>
    /// Logs the detailed text and returns the exception rather than throwing it, so call sites
    /// write throw Unexpected(...); the user sees a general message.
    /// </summary>
    private static ServerException Unexpected(string logMessage)
    {
        Log.Warn(logMessage);
        return new ServerException(ServerErrorKind.Unexpected, "サーバーの応答を読み取れませんでした。しばらくしてからお試しください。");
    }

    // 日本語はエスケープせず、そのまま送る。
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static readonly string Version = System.Reflection.Assembly.GetExecutingAssembly()
        .GetName().Version?.ToString(3) ?? "0";

    /// <summary>
    /// Chosen by each public method to pick error texts in SendAsync and ToException.
    /// </summary>
    private enum RequestPurpose { Account, Dictation, Logs }
}
