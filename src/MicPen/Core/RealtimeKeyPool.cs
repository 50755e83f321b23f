namespace MicPen.Core;

/// <summary>
/// リアルタイム変換の鍵を前もって受け取っておき、期限までは使い回す。
/// 話し始めてから鍵を取りに行くと、その分だけ文字が出るのが遅れる。
/// </summary>
public sealed class RealtimeKeyPool(Func<CancellationToken, Task<RealtimeKey>> create)
{
    /// <summary>鍵を渡してから接続し終えるまでの余裕。期限までこれより短い鍵は渡さず、取り直す</summary>
    private static readonly TimeSpan Margin = TimeSpan.FromSeconds(20);

    private readonly Lock gate = new();
    /// <summary>受け取った鍵、または受け取っている途中</summary>
    private Task<RealtimeKey>? current;

    /// <summary>鍵を前もって受け取りに行く（取ってある鍵がまだ使えるときは何もしない）</summary>
    public void Prepare()
    {
        Task<RealtimeKey> task;
        lock (gate)
        {
            if (current is { IsFaulted: false, IsCanceled: false } held && (!held.IsCompleted || Usable(held.Result)))
            {
                return;
            }

            task = current = FetchAsync(CancellationToken.None);
        }

        _ = ObserveAsync(task);
    }

    /// <summary>期限の残っている鍵を渡す。なければ受け取りに行く</summary>
    public async Task<RealtimeKey> TakeAsync(CancellationToken cancellationToken)
    {
        Task<RealtimeKey>? held;
        lock (gate)
        {
            held = current;
        }

        if (held is not null)
        {
            try
            {
                var key = await held.WaitAsync(cancellationToken);
                if (Usable(key))
                {
                    return key;
                }
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // 前もって受け取れなかったときは、ここで取り直す
            }
        }

        var fresh = FetchAsync(cancellationToken);
        lock (gate)
        {
            if (current == held)
            {
                current = fresh;
            }
        }

        return await fresh;
    }

    /// <summary>取ってある鍵を捨てる（ログアウトしたとき、鍵が使えなかったとき）</summary>
    public void Clear()
    {
        lock (gate)
        {
            current = null;
        }
    }

    private static bool Usable(RealtimeKey key) => key.ExpiresAt - DateTimeOffset.UtcNow > Margin;

    // 作る関数がその場で投げても、受け取る側の await で同じ例外になるようにする
    private async Task<RealtimeKey> FetchAsync(CancellationToken cancellationToken) => await create(cancellationToken);

    private static async Task ObserveAsync(Task<RealtimeKey> task)
    {
        try
        {
            await task;
        }
        catch (Exception e)
        {
            Log.Warn("リアルタイム変換の鍵を前もって受け取れませんでした（使うときに取り直します）", e);
        }
    }
}
