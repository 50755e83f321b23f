/*
 * Sends administrator notices as JSON posts to an ntfy server and limits how often the same key is
 * repeated. NotifyAsync reads the destination through TryParseUrl and reserves the key in the
 * shared sent dictionary under gate before posting. It then hands the post to SendAsync, which
 * builds the body with BuildJson, and drops the reservation on failure so the next call can retry.
 * Resolve clears a key so the same notice can go out again at once. CreateUrl makes a new
 * destination in the form TryParseUrl accepts.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MicPen.Core;

/// <summary>
/// サーバー障害のように、行き先にたどり着けなくなってから知らせても手遅れなことがあるため、
/// 経路を使わない ntfy だけを受け皿にする
/// </summary>
public sealed partial class AdminNotifier
{
    public const string DefaultServer = "https://ntfy.sh/";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly HttpClient http;
    /// <summary>
    /// Read on every NotifyAsync call, so a changed setting takes effect without rebuilding the
    /// notifier; null or unparsable text makes NotifyAsync return false without recording anything.
    /// </summary>
    private readonly Func<string?> url;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Maps each notice key to the time it was last reserved for sending; it is only touched under
    /// gate, since NotifyAsync and Resolve can run at the same time.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> sent = new();
    private readonly Lock gate = new();

    /// <summary>
    /// 毎回知らせると送り先に溜まって埋もれるため、直っていない事は同じ内容では日に数回までだけ送る
    /// </summary>
    public TimeSpan RepeatAfter { get; init; } = TimeSpan.FromHours(6);

    public AdminNotifier(HttpClient http, Func<string?> url, Func<DateTimeOffset>? clock = null)
    {
        this.http = http;
        this.url = url;
        this.clock = clock ?? (() => DateTimeOffset.Now);
    }

    /// <summary>直らないのは日に数回まで。送る前に記録し、落ちたら忘れて次でまた送れるようにする</summary>
    public async Task<bool> NotifyAsync(string key, AdminNotice notice, CancellationToken cancellationToken = default)
    {
        if (!TryParseUrl(url(), out var server, out var topic))
        {
            return false;
        }
        var now = clock();
        lock (gate)
        {
            // Example: with the default six hours, a key sent at 09:00 is skipped at 14:59 and
            // allowed again at 15:00.
            if (sent.TryGetValue(key, out var last) && now - last < RepeatAfter)
            {
                return false;
            }
            // Recording before the await stops a second concurrent call with the same key from
            // also sending while this post is in flight.
            sent[key] = now;
        }
        var (ok, error) = await SendAsync(http, server, topic, notice, cancellationToken);
        if (ok)
        {
            Log.Info("管理者に知らせました: " + notice.Title);
            return true;
        }
        lock (gate)
        {
            // Forgetting the failed send lets the next call try again at once instead of waiting
            // out RepeatAfter.
            sent.Remove(key);
        }
        Log.Warn("管理者に知らせられませんでした（" + error + "）: " + notice.Title);
        return false;
    }

    public void Resolve(string key)
    {
        lock (gate)
        {
            sent.Remove(key);
        }
    }

    public static async Task<(bool Ok, string? Error)> SendAsync(HttpClient http, Uri server, string topic, AdminNotice notice, CancellationToken cancellationToken = default)
    {
        try
        {
            using var content = new StringContent(BuildJson(topic, notice), Encoding.UTF8);
            content.Headers.ContentType = new("application/json") { CharSet = "utf-8" };
            using var response = await http.PostAsync(server, content, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return (true, null);
            }
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The error text is the numeric status plus at most the first 200 characters of the
            // response body, trimmed, for the log.
            return (false, $"{(int)response.StatusCode} {(body.Length > 200 ? body[..200] : body).Trim()}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for is taken as no response, such as an
            // HttpClient timeout; a cancellation the caller requested is not caught and
            // propagates.
            return (false, "応答がありませんでした");
        }
        catch (HttpRequestException ex)
        {
            return (false, ex.Message);
        }
    }

    internal static string BuildJson(string topic, AdminNotice notice)
    {
        // Priority is clamped to ntfy's 1 to 5 range, so 0 becomes 1 and 9 becomes 5; tags and
        // click are added only when they have a value.
        var json = new JsonObject
        {
            ["topic"] = topic,
            ["title"] = notice.Title,
            ["message"] = notice.Message,
            ["priority"] = Math.Clamp(notice.Priority, 1, 5),
        };
        if (notice.Tags is { Count: > 0 } tags)
        {
            json["tags"] = new JsonArray(tags.Select(t => (JsonNode)t).ToArray());
        }
        if (notice.ClickUrl != null)
        {
            json["click"] = notice.ClickUrl;
        }
        return json.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// 送り先は「トピック名」「サーバーの住所付き」のどちらで書いても通じる
    /// </summary>
    public static bool TryParseUrl(string? text, out Uri server, out string topic)
    {
        server = new Uri(DefaultServer);
        topic = "";
        // Trailing slashes are trimmed so a topic or URL with or without a final slash parses the
        // same way.
        text = text?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        // Text with no scheme separator is taken as a bare topic on DefaultServer.
        if (!text.Contains("://"))
        {
            topic = text;
            return TopicPattern().IsMatch(topic);
        }
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        {
            return false;
        }
        // Example: a path of /base/alerts gives the topic alerts and a server of scheme, host and
        // /base/; a URL with no path gives an empty topic, which fails the pattern.
        var path = uri.AbsolutePath.TrimEnd('/');
        var slash = path.LastIndexOf('/');
        topic = path[(slash + 1)..];
        server = new Uri(uri.GetLeftPart(UriPartial.Authority) + path[..(slash + 1)]);
        return TopicPattern().IsMatch(topic);
    }

    /// <summary>
    /// 名前は推測できると勝手に送れてしまうので、十分長い乱数にする
    /// </summary>
    public static string CreateUrl(string prefix = "micpen")
    {
        const string characters = "abcdefghijklmnopqrstuvwxyz0123456789";
        // 16 characters drawn from 36 give 36^16 possible names; with the default prefix the topic
        // micpen- plus 16 characters is 23 long, within the pattern's 64.
        return DefaultServer + prefix + "-" + RandomNumberGenerator.GetString(characters, 16);
    }

    // ntfy はトピック名を URL の末尾に置くので、 / と ?#% は使えない
    [GeneratedRegex("^[-_A-Za-z0-9]{1,64}$")]
    private static partial Regex TopicPattern();
}
