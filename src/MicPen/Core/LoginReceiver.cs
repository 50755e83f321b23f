using System.Net;
using System.Net.Sockets;

namespace MicPen.Core;

/// <summary>
/// ブラウザでのログインから戻ってくるのを、このPCの中だけで待つ（http://127.0.0.1:Port/）。
/// 戻り先はサーバーが SocialLoginUrl の port で決め、code を付けて返してくる。
/// </summary>
public sealed class LoginReceiver : IDisposable
{
    private readonly HttpListener listener;

    public LoginReceiver()
    {
        // HttpListener は番号を決めて開くので、空いている番号を借りてから開く（その間に取られたら、取り直す）
        for (var attempt = 0; ; attempt++)
        {
            // The probe port is released before HttpListener binds it, so another process can take
            // it in between. Three attempts are made, and the third failure is thrown.
            Port = FreePort();
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            try
            {
                listener.Start();
                return;
            }
            catch (HttpListenerException) when (attempt < 2)
            {
                // The listener is closed so the next attempt starts with a fresh one.
                listener.Close();
            }
        }
    }

    public int Port { get; }

    /// <summary>ログインの戻りが届くまで待つ。それ以外（favicon など）は断って待ち続ける</summary>
    public async Task<LoginCallback> WaitAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // Cancelling stops only this wait. The listener keeps running until Dispose.
            var context = await listener.GetContextAsync().WaitAsync(cancellationToken);
            var query = context.Request.QueryString;
            // An error reply also ends the wait, and Code is then null.
            if (query["code"] is not null || query["error"] is not null)
            {
                Log.Info("ブラウザからログインの戻りが届きました");
                return new LoginCallback(context);
            }

            // Other requests, such as the browser's favicon, get 404 while the loop keeps waiting.
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try
        {
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        finally
        {
            probe.Stop();
        }
    }
}

/// <summary>ブラウザからの戻り。答えるまでブラウザは待っているので、RedirectAsync でサーバーの画面へ送る</summary>
public sealed class LoginCallback : IDisposable
{
    private readonly HttpListenerContext context;
    private bool answered;

    internal LoginCallback(HttpListenerContext context)
    {
        this.context = context;
        Code = context.Request.QueryString["code"];
    }

    public string? Code { get; }

    public Task RedirectAsync(Uri destination)
    {
        // This is set before the try, so Dispose does not answer again even when the redirect
        // failed.
        answered = true;
        try
        {
            context.Response.Redirect(destination.AbsoluteUri);
            context.Response.Close();
        }
        catch (HttpListenerException ex)
        {
            // ブラウザを先に閉じられていても、ログインそのものは済んでいる
            Log.Warn("ブラウザをログインの画面に戻せませんでした", ex);
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // 送り先を決めないまま終わったときも、ブラウザを待たせたままにしない
        if (answered)
        {
            return;
        }

        answered = true;
        // A 204 with no body ends the browser's request when no redirect was sent.
        context.Response.StatusCode = (int)HttpStatusCode.NoContent;
        context.Response.Close();
    }
}
