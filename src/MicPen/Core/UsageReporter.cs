/*
 * Adds up usage seconds under a lock and sends them to the server, with at most one send loop
 * running at a time. Calls made while a send is in progress only add to the pending total, and the
 * running loop picks that up when it rereads it. Each pass sends a chunk of up to
 * MaxSecondsPerReport, rounded down to hundredths. It subtracts the chunk only after the server
 * accepts or rejects the value. Other failures leave the total in place for the next call.
 */
namespace MicPen.Core;

/// <summary>
/// 使った時間をサーバーへ知らせる。
/// 知らせたあと、知らせた分だけ差し引く。
/// 知らせられずに戻ってきたら差し引かない（増えた分は積んでおき、あとで足して知らせる）
/// </summary>
public sealed class UsageReporter(MicPenServer server, Func<string?> token)
{
    /// <summary>1回に送る秒数の上限（超えた分は次の周で送る）</summary>
    public const double MaxSecondsPerReport = 600;

    private readonly Lock gate = new();
    private double pending;  // 知らせていない分
    private bool sending;

    internal double Pending { get { lock (gate) return pending; } }

    public async Task<UsageStatus?> ReportAsync(double seconds)
    {
        lock (gate)
        {
            // Zero, negative, NaN and infinite values are ignored, so they never change the total.
            if (seconds > 0 && double.IsFinite(seconds)) pending += seconds;

            // The caller gets null here, while its seconds are sent by the loop that is already
            // running.
            if (sending) return null;  // 送っている最中の分は、送り終えたあとに送る
            sending = true;
        }

        UsageStatus? usage = null;
        try
        {
            while (true)
            {
                double chunk;
                lock (gate)
                {
                    // 百分の一秒未満は切り捨て、1回に送るのは上限まで（残りは次の周で送る）
                    chunk = Math.Min(Math.Floor(pending * 100) / 100, MaxSecondsPerReport);
                    // The flag is cleared inside the same lock as the zero check. A caller that
                    // adds seconds after this point then starts its own loop instead of leaving
                    // them unsent.
                    if (chunk <= 0) { sending = false; return usage; }
                }

                // The token is read on every pass, so a sign-out during a long drain is seen
                // before the next chunk is sent.
                var t = token();
                if (t is null)
                {
                    // ログインしていないときの分は、あとでログインしたアカウントに足さないよう捨てる
                    Log.Info($"ログインしていないので、使った時間（{chunk:0.0} 秒）はサーバーに知らせません");
                    // After the total is cleared, the next pass finds a chunk of 0 and ends the
                    // loop.
                    Clear();
                    continue;
                }

                try
                {
                    usage = await server.ReportUsageAsync(t, chunk);
                    // Only the chunk that was sent is subtracted, so seconds added during the
                    // await are kept.
                    Subtract(chunk);
                    Log.Info($"使った時間をサーバーに知らせました（{chunk:0.0} 秒{(usage is null ? "" : "。今月の " + usage.MonthText)}）");
                }
                catch (ServerException ex) when (ex.Kind == ServerErrorKind.BadRequest)
                {
                    // 受け付けられない値は積んだままだと毎回同じ失敗を繰り返すので、その分は差し引いて先へ進む
                    Subtract(chunk);
                    Log.Warn($"使った時間（{chunk:0.0} 秒）をサーバーが受け付けませんでした（{ex.Status} {ex.Code}）");
                }
                catch (ServerException ex) when (ex.Kind == ServerErrorKind.Unauthorized)
                {
                    // 期限切れは再ログインまで消えたままなので積まない
                    Clear();
                    Log.Warn($"ログインが切れていたので、使った時間（{chunk:0.0} 秒）はサーバーに知らせられませんでした");
                    return usage;
                }
                catch (ServerException ex)
                {
                    // 積んだ分は残る：次の区切りのときに足して送る
                    Log.Warn($"使った時間（{chunk:0.0} 秒）をサーバーに知らせられませんでした。次の区切りのときに足して送ります（{ex.Status} {ex.Code}）");
                    return usage;
                }
                catch (Exception ex)
                {
                    Log.Warn($"使った時間（{chunk:0.0} 秒）をサーバーに知らせられませんでした。次の区切りのときに足して送ります", ex);
                    return usage;
                }
            }
        }
        finally
        {
            lock (gate) sending = false;
        }
    }

    /// <summary>溜めている分を捨てる（アカウントが切れるとき：次の人の使った時間に足さない）</summary>
    public void Clear() { lock (gate) pending = 0; }

    /// <summary>
    /// The result is clamped at zero because Clear may run during an await, and subtracting the
    /// sent chunk would then go negative.
    /// </summary>
    private void Subtract(double seconds) { lock (gate) pending = Math.Max(0, pending - seconds); }
}
