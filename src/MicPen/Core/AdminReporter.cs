/*
 * Sends an administrator report through the server when a login token is present, and otherwise
 * straight to AdminNotifier. The server route keeps its own per-key sent map and RepeatAfter
 * window, reserving the key before the call and releasing it on ServerException, in the same way
 * as the notifier. Resolve clears the key on both routes so either one can report again.
 */
namespace MicPen.Core;

/// <summary>
/// ログインしていればサーバーを通して管理者に知らせ、していなければ ntfy に直接送る
/// </summary>
public sealed class AdminReporter
{
    private readonly AdminNotifier notifier;
    private readonly MicPenServer server;
    private readonly Func<string?> token;
    private readonly Func<DateTimeOffset> clock;
    private readonly Dictionary<string, DateTimeOffset> sent = [];
    private readonly Lock gate = new();

    public TimeSpan RepeatAfter { get; init; } = TimeSpan.FromHours(6);

    public AdminReporter(AdminNotifier notifier, MicPenServer server, Func<string?> token, Func<DateTimeOffset>? clock = null)
    {
        this.notifier = notifier;
        this.server = server;
        this.token = token;
        this.clock = clock ?? (() => DateTimeOffset.Now);
    }

    /// <param name="key">同じ内容は間をあけて送るための見分け</param>
    /// <returns>サーバーか管理者の知らせ先に届いたか</returns>
    public async Task<bool> ReportAsync(string key, string kind, string detail, AdminNotice notice, CancellationToken cancellationToken = default)
    {
        var token = this.token();
        // With no token, repeat limiting is left entirely to the notifier's own map, and kind and
        // detail are not used.
        if (token == null)
        {
            return await notifier.NotifyAsync(key, notice, cancellationToken);
        }
        var now = clock();
        lock (gate)
        {
            if (sent.TryGetValue(key, out var last) && now - last < RepeatAfter)
            {
                return false;
            }
            sent[key] = now;
        }
        try
        {
            await server.ReportAsync(token, kind, detail, cancellationToken);
            Log.Info("サーバーを通して管理者に知らせました: " + kind);
            return true;
        }
        catch (ServerException ex)
        {
            lock (gate)
            {
                // Only a ServerException frees the key for a retry; any other exception propagates
                // with the key still recorded.
                sent.Remove(key);
            }
            Log.Warn($"サーバーを通して管理者に知らせられませんでした（{ex.Status} {ex.Code}）: {kind}");
            return false;
        }
    }

    public void Resolve(string key)
    {
        lock (gate)
        {
            sent.Remove(key);
        }
        notifier.Resolve(key);
    }
}
