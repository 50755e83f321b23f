/*
 * Starts the app by loading settings, building the controller and its window shell, showing the
 * windows and starting the controller. On exit it disposes the shell before the controller. When
 * launched with the resume-standby argument, it also turns standby back on.
 */
using System.Windows;
using MicPen.Core;

namespace MicPen.UI;

public partial class App : Application
{
    private AppController? controller;
    private AppShell? shell;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Info($"起動しました（{AppUpdater.CurrentVersion}）");

        var settings = SettingsStore.Load();
        controller = new AppController(settings);
        shell = new AppShell(controller);
        shell.ShowWindows();
        controller.Start();

        // 更新で起動し直したときは、待機していたなら待機に戻る
        if (e.Args.Contains(AppUpdater.ResumeStandbyArg))
        {
            // This runs only after controller.Start, so standby resumes on a controller that has
            // already started.
            controller.StartStandby();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        shell?.Dispose();
        controller?.Dispose();
        Log.Info("終了しました");
        base.OnExit(e);
    }
}
