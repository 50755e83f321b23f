/*
 * Connects an AppController to the floating mic button, the speech overlay and the tray icon. The
 * constructor wires button and tray input to controller calls, and wires controller events back to
 * the windows. Most of those events funnel through UpdateTooltips, which rebuilds the tooltip and
 * look from the controller's current values. The settings, welcome and voice-enrollment windows
 * are made on demand and kept in nullable fields that their Closed handlers clear, so each has at
 * most one instance. ShowWindows places the overlay and shows the button; Dispose releases the
 * tray and closes the overlay, button and any open settings or welcome window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using MicPen.Core;
using MicPen.Interop;

namespace MicPen.UI;

/// <summary>
/// The visible part of the app: the floating button, its status toast, and the right-click menu,
/// driven by an <see cref="AppController"/>.
/// </summary>
internal sealed class AppShell : IDisposable
{
    readonly AppController controller;
    readonly MicButtonWindow button = new();
    readonly OverlayWindow overlay = new();
    readonly TrayIcon tray = new();
    SettingsWindow? settingsWindow;
    VoiceEnrollWindow? voiceEnrollWindow;
    WelcomeWindow? welcomeWindow;
    static readonly string ProductLabel =
        "MicPen " + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "");

    const string MicrophoneTestingTooltip = "設定画面でマイクを試している間は入力しません。設定画面を閉じるか、ほかのアプリに移ると入力に戻ります";
    /// <summary>
    /// Shared by the standby tooltip and the menu's status label so both word this mode the same
    /// way.
    /// </summary>
    const string HearingOthersText = "ほかの声を聞き流しています";

    public AppShell(AppController controller)
    {
        this.controller = controller;

        // Create the window handle before the button window first appears.
        new WindowInteropHelper(button).EnsureHandle();

        // Restores the saved position; the Moved handler below writes drags back into the same two
        // settings, which BringBackButton reads again.
        button.PlaceAt(controller.Settings.ButtonLeft, controller.Settings.ButtonTop);

        button.Clicked += controller.Toggle;
        button.RightClicked += ShowMenu;
        tray.LeftClicked += BringBackButton;
        tray.RightClicked += ShowMenu;
        button.LocationChanged += (_, _) => overlay.MoveTo(button.Center);
        button.Moved += (left, top) => controller.UpdateSettings(s => { s.ButtonLeft = left; s.ButtonTop = top; });

        controller.StateChanged += OnStateChanged;
        // Several controller events share UpdateTooltips because it recomputes the whole look from
        // the controller's current values, not from event arguments.
        controller.TypingBlockedChanged += UpdateTooltips;
        controller.HearingOthersChanged += UpdateTooltips;
        controller.LevelChanged += overlay.SetLevel;
        controller.PreviewChanged += overlay.ShowPreview;
        controller.Notice += OnNotice;
        controller.SettingsChanged += ApplySettings;
        controller.VoiceEnrollmentRequested += OpenVoiceEnrollment;
        controller.SetupStateChanged += UpdateTooltips;
        controller.LoginRequested += OpenSettings;
    }

    public void ShowWindows()
    {
        // Place the speech panel before the button becomes visible.
        overlay.MoveTo(button.Center);
        // Shows the button if it is hidden and sets its first look; the same method runs on every
        // SettingsChanged.
        ApplySettings();
    }

    void ApplySettings()
    {
        if (!button.IsVisible)
            button.Show();

        UpdateTooltips();
    }

    void OnStateChanged()
    {
        AppState state = controller.State;
        UpdateTooltips();
        overlay.MoveTo(button.Center);
        overlay.SetState(state);

        // Keeps the button above other topmost windows after each state change, skipped while it
        // is hidden.
        if (button.IsVisible)
            WindowStyles.BringToTopmost(button);
    }

    /// <summary>
    /// Refreshes the tooltips and the look of the button and the tray icon from the controller's
    /// current state.
    /// </summary>
    void UpdateTooltips()
    {
        AppState state = controller.State;
        (string legend, string line)? trouble = controller.SetupTrouble;
        // Microphone testing only blocks typing while standby is listening; in other states the
        // flag is ignored.
        bool microphoneTesting = controller.IsMicrophoneTesting && state == AppState.Listening;
        // Any one of three causes gives the blocked look on both button and tray.
        bool typingBlocked = controller.IsTypingBlocked || microphoneTesting || trouble is not null;
        bool hearingOthers = controller.IsHearingOthers;

        // Priority is setup trouble, then microphone testing, then blocked typing, then the
        // state's own text; e.g. with setup trouble while Listening, the tooltip shows the trouble
        // line, not the standby text.
        string buttonTip = trouble is { } problem ? $"MicPen — {problem.line}"
            : microphoneTesting ? $"MicPen — {MicrophoneTestingTooltip}"
            : typingBlocked ? "MicPen — 文字を入れる場所がありません。入力したい場所をクリックしてください。"
            : state switch
            {
                AppState.Listening when hearingOthers => $"MicPen — 待機中。{HearingOthersText}。自分の声で話すと入力します（クリックで待機をやめる）",
                AppState.Listening => "MicPen — 待機中。話し始めると自動で入力します（クリックで待機をやめる）",
                AppState.Recording => controller.IsTalking
                    ? "MicPen — 聞き取り中。黙ると止まります（クリックでも終わります）"
                    : "MicPen — 入力中。黙ると止まって、また待機します",
                AppState.Transcribing => "MicPen — 変換中…",
                _ => "MicPen — クリックで待機を始めます"
            };

        button.SetState(state, typingBlocked, hearingOthers, buttonTip);
        tray.SetState(state, typingBlocked, hearingOthers, "MicPen — クリックでマイクボタンを表示、右クリックでメニュー");
    }

    void OnNotice(string message, NoticeKind kind)
    {
        // Moves the panel first so the notice appears next to wherever the button is now.
        overlay.MoveTo(button.Center);
        overlay.ShowNotice(message, kind);

        // Same as entering a state above; notices also surface from other spots (speaker swaps,
        // timeouts), so cover them here too rather than at every call site.
        WindowStyles.BringToTopmost(button);
    }

    void ShowMenu()
    {
        AppState state = controller.State;
        bool talking = controller.IsTalking;

        (string legend, string line)? trouble = controller.SetupTrouble;
        // Built fresh on every right-click, so all items reflect the state at that moment; setup
        // trouble replaces the state label in the header.
        ContextMenu menu = PopupMenu.Create(new MenuHeader(
            trouble?.legend ?? StateLabel(state, talking, controller.IsHearingOthers),
            StateDot(state),
            ProductLabel));

        // Exactly one primary action is added: stop standby if it is on, else end the current
        // talk, else start standby, which is enabled only from Idle. Async results are discarded.
        if (controller.IsStandbyOn)
            menu.Items.Add(PopupMenu.Item("待機をやめる", PopupMenu.StopGlyph, () => _ = controller.StopStandbyAsync()));
        else if (talking)
            menu.Items.Add(PopupMenu.Item("話し終える", PopupMenu.StopGlyph, controller.StopTalk));
        else
            menu.Items.Add(PopupMenu.Item("待機を始める", PopupMenu.MicGlyph, controller.StartStandby, enabled: state == AppState.Idle));
        menu.Items.Add(new Separator());

        menu.Items.Add(PopupMenu.Item("はじめかた…", PopupMenu.HelpGlyph, OpenWelcome));

        menu.Items.Add(PopupMenu.Item("設定…", PopupMenu.SettingsGlyph, OpenSettings));
        menu.Items.Add(PopupMenu.Item("マイクボタンを表示", PopupMenu.MicGlyph, BringBackButton));
        menu.Items.Add(new Separator());

        menu.Items.Add(PopupMenu.Toggle("Windows の起動時に開く", AutoStart.IsEnabled, ToggleAutoStart));

        menu.Items.Add(new Separator());

        if (controller.Updater.ReadyVersion is { } readyVersion)
            menu.Items.Add(PopupMenu.Item($"新しい版に更新（{readyVersion}）", PopupMenu.UpdateGlyph, () => _ = controller.ApplyUpdateAsync()));

        menu.Items.Add(PopupMenu.Item("終了", PopupMenu.PowerGlyph, () => Application.Current.Shutdown()));

        PopupMenu.ShowAtCursor(menu, button);
    }

    static string StateLabel(AppState state, bool talking, bool hearingOthers) => state switch
    {
        AppState.Listening => hearingOthers ? $"待機中（{HearingOthersText}）" : "待機中",
        AppState.Recording => talking ? "聞き取り中" : "入力中",
        AppState.Transcribing => "仕上げ中",
        _ => "オフ",
    };

    static Brush StateDot(AppState state)
    {
        // Idle uses its own grey here rather than the button's idle color; other states reuse the
        // button colors. Freezing makes the brush immutable.
        SolidColorBrush brush = new(state == AppState.Idle ? Color.FromRgb(0x8E, 0x8E, 0x93) : IconFactory.ColorFor(state));
        brush.Freeze();
        return brush;
    }

    void ToggleAutoStart()
    {
        try
        {
            // Flips the current setting; a failure is logged and shown as an error notice instead
            // of escaping the menu click.
            AutoStart.Set(!AutoStart.IsEnabled);
        }
        catch (Exception error)
        {
            Log.Error("自動起動の設定を変えられませんでした", error);
            controller.RaiseNotice("自動起動の設定を変えられませんでした。", NoticeKind.Error);
        }
    }

    public void OpenSettings()
    {
        // One settings window at a time: a second request just activates it.
        if (settingsWindow is not null)
        {
            settingsWindow.Activate();
            return;
        }

        settingsWindow = new SettingsWindow(controller);
        // Clearing the field on close lets the next request build a new window.
        settingsWindow.Closed += (_, _) => settingsWindow = null;
        settingsWindow.Show();
        settingsWindow.Activate();
    }

    public void OpenWelcome()
    {
        if (welcomeWindow is not null)
        {
            welcomeWindow.Activate();
            return;
        }

        welcomeWindow = new WelcomeWindow(controller, OpenSettings);
        welcomeWindow.Closed += (_, _) => welcomeWindow = null;
        welcomeWindow.Show();
        welcomeWindow.Activate();
    }

    void OpenVoiceEnrollment()
    {
        if (voiceEnrollWindow is not null)
        {
            voiceEnrollWindow.Activate();
            return;
        }

        // The settings window hosts the same guidance itself and can run the (re-)enrollment; a
        // standalone window is only for the first-run prompt when settings is not open.
        if (settingsWindow is not null)
        {
            settingsWindow.Activate();
            settingsWindow.StartVoiceEnrollment(startStandbyAfter: true);
            return;
        }

        voiceEnrollWindow = new VoiceEnrollWindow(controller) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
        voiceEnrollWindow.Closed += (_, _) =>
        {
            // Read before clearing the field: standby starts automatically only if enrollment left
            // a voiceprint, and the tooltips are refreshed either way.
            bool voiceprintStored = controller.HasCurrentVoiceprint;
            voiceEnrollWindow = null;
            UpdateTooltips();
            if (voiceprintStored)
                controller.StartStandby();
        };
        voiceEnrollWindow.Show();
        voiceEnrollWindow.Activate();
    }

    void BringBackButton()
    {
        if (!button.IsVisible)
            button.Show();

        // Re-places the button at its saved position even if it was already visible, then raises
        // it and recenters the overlay.
        button.PlaceAt(controller.Settings.ButtonLeft, controller.Settings.ButtonTop);
        WindowStyles.BringToTopmost(button);
        overlay.MoveTo(button.Center);
        Log.Info("タスクトレイから、マイクボタンを呼び戻しました");
    }

    public void Dispose()
    {
        tray.Dispose();
        welcomeWindow?.Close();
        settingsWindow?.Close();
        overlay.Close();
        button.Close();
    }
}
