/*
 * Checks a Velopack feed for a newer release, downloads it in the background and keeps it as
 * ready; the installed files are swapped only when ApplyAndRestart is called. The UpdateManager is
 * created from the feed URL on first use and reused afterwards, so a later change to the URL is
 * not seen. Callers that overlap share one running check, and the Ready event fires when a version
 * not already downloaded finishes downloading.
 */
using System.Reflection;
using Velopack;

namespace MicPen.Core;

/// <summary>
/// 起動中は黙ってダウンロードだけ済ませておき、入れ替えは <see cref="ApplyAndRestart"/> で行う
/// </summary>
public sealed class AppUpdater
{
    public enum Status { NotInstalled, UpToDate, Ready, Failed }

    private readonly Func<string> feedUrl;
    private UpdateManager? manager;
    private VelopackAsset? ready;
    private Task<Status>? checking;

    public AppUpdater(Func<string> feedUrl)
    {
        this.feedUrl = feedUrl;
    }

    public string? ReadyVersion => ready?.Version.ToString();

    public event Action<string>? Ready;

    /// <summary>もう一方で確かめている最中なら、同じ報告を二つ出さずに終わるのを待つ</summary>
    public Task<Status> CheckAsync() => checking is { IsCompleted: false } c ? c : checking = CheckCoreAsync();

    private async Task<Status> CheckCoreAsync()
    {
        try
        {
            var mgr = Manager();
            if (!mgr.IsInstalled)
            {
                return Status.NotInstalled;
            }
            var update = await mgr.CheckForUpdatesAsync();
            if (update == null)
            {
                // Even when no update is found, the result is Ready if an earlier check already
                // downloaded one.
                return ready == null ? Status.UpToDate : Status.Ready;
            }
            var version = update.TargetFullRelease.Version.ToString();
            // A version that was already downloaded is not fetched again and raises no event.
            if (ReadyVersion == version)
            {
                return Status.Ready;
            }
            Log.Info($"新しい版（{version}）が出ているので、ダウンロードします（今は {mgr.CurrentVersion}）");
            await mgr.DownloadUpdatesAsync(update);
            ready = update.TargetFullRelease;
            Log.Info("新しい版（" + version + "）をダウンロードしました。次に起動したときに入れ替わります");
            Ready?.Invoke(version);
            return Status.Ready;
        }
        catch (Exception ex)
        {
            // Any failure, including creating the manager, becomes Failed instead of an exception,
            // so callers can simply try again later.
            Log.Warn("新しい版があるかを確かめられませんでした（次の機会にまた確かめます）", ex);
            return Status.Failed;
        }
    }

    /// <summary>
    /// 入れ替えて起動し直したときに待機に戻るよう、起動し直すアプリに渡す引数
    /// </summary>
    public const string ResumeStandbyArg = "--resume-standby";

    public static string CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";

    public void ApplyAndRestart(bool resumeStandby)
    {
        if (ready == null)
        {
            // With no finished download there is nothing to apply, so the call does nothing.
            return;
        }
        Log.Info("新しい版（" + ReadyVersion + "）に入れ替えて、起動し直します" + (resumeStandby ? "（起動したら待機に戻ります）" : ""));
        Manager().ApplyUpdatesAndRestart(ready, resumeStandby ? [ResumeStandbyArg] : null);
    }

    private UpdateManager Manager() => manager ??= new UpdateManager(feedUrl());
}
