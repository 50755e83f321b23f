/*
 * Guides a new user through logging in, enrolling a voiceprint and trying dictation, and then
 * shows a closing card. Go picks the current step and card, and UpdateStep refreshes the texts and
 * the Next button from the controller's state. Controller events re-run these, so the page
 * advances by itself once login or enrollment completes. On the try step, standby starts with a
 * practice callback that appends recognized text to a capped box. Leaving that step or closing the
 * window stops practice, and closing also unsubscribes every handler.
 */
using System.Windows;
using System.Windows.Media;
using MicPen.Core;

namespace MicPen.UI;

/// <summary>ログイン → 声の登録 → 使ってみる の 3 手順で案内するウィンドウ。</summary>
public partial class WelcomeWindow : Window
{
    private const int StepLogin = 0;
    private const int StepVoice = 1;
    private const int StepTry = 2;
    private const int StepDone = 3;
    /// <summary>
    /// The practice box keeps only the last this many characters.
    /// </summary>
    private const int PracticeMaxLength = 400;

    private readonly AppController controller;
    private readonly Action openSettings;
    private int step;
    /// <summary>
    /// Set while this window has started standby for practice. StopPractice undoes the practice
    /// hookup only when it is set.
    /// </summary>
    private bool practicing;
    private string practiceText = "";

    internal WelcomeWindow(AppController controller, Action openSettings)
    {
        this.controller = controller;
        this.openSettings = openSettings;
        InitializeComponent();

        LoginButton.Click += (_, _) => openSettings();
        EnrollButton.Click += (_, _) => StartEnrollment();
        TryButton.Click += (_, _) => ToggleTry();
        ClearButton.Click += (_, _) => SetPracticeText("");
        BackButton.Click += (_, _) => Go(step - 1);
        NextButton.Click += (_, _) =>
        {
            if (step == StepDone) Close(); else Go(step + 1);
        };
        SkipButton.Click += (_, _) => Close();
        GuideLink.Click += (_, _) => OpenGuide();

        // Each handler subscribed here is removed again in OnClosed.
        controller.AccountChanged += OnSetupChanged;
        controller.SetupStateChanged += OnSetupChanged;
        controller.StateChanged += OnStateChanged;
        controller.LevelChanged += OnLevel;
        controller.Notice += OnNotice;

        // Starts on the first step not yet done: login, then voice, unless a Bluetooth microphone
        // or a current voiceprint makes the voice step unnecessary.
        Go(controller.IsLoggedIn ? (NeedsVoice ? StepVoice : StepTry) : StepLogin);
    }

    private bool NeedsVoice => !controller.UsesBluetoothMicrophone && !controller.HasCurrentVoiceprint;

    private void Go(int next)
    {
        var forward = next > step;
        step = Math.Clamp(next, StepLogin, StepDone);
        // With a Bluetooth microphone the voice step is skipped: going forward lands on try, and
        // going back lands on login.
        if (step == StepVoice && controller.UsesBluetoothMicrophone)
            step = forward ? StepTry : StepLogin;

        LoginCard.Visibility = Visible(step == StepLogin);
        VoiceCard.Visibility = Visible(step == StepVoice);
        TryCard.Visibility = Visible(step == StepTry);
        DoneCard.Visibility = Visible(step == StepDone);

        var totalSteps = controller.UsesBluetoothMicrophone ? 2 : 3;
        // The shown number drops the skipped step. With Bluetooth, try (2) shows 2 / 2; otherwise
        // it shows 3 / 3.
        var order = controller.UsesBluetoothMicrophone && step > StepVoice ? step : step + 1;
        StepText.Text = step == StepDone ? "" : $"はじめかた（{order} / {totalSteps}）";
        BackButton.Visibility = Visible(step > StepLogin);
        NextButton.Content = step == StepDone ? "閉じる" : "次へ";
        SkipButton.Visibility = Visible(step != StepDone);
        UpdateStep();

        if (step != StepTry) StopPractice();
    }

    private static Visibility Visible(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private void UpdateStep()
    {
        var loggedIn = controller.IsLoggedIn;
        LoginDoneText.Text = "ログインできました";
        LoginDoneText.Visibility = Visible(loggedIn);
        LoginButton.Content = loggedIn ? "ログインし直す" : "ログインする";

        var enrolled = !NeedsVoice;
        VoiceDoneText.Text = controller.UsesBluetoothMicrophone ? "" : "登録できました";
        VoiceDoneText.Visibility = Visible(enrolled && !controller.UsesBluetoothMicrophone);
        VoiceNote.Text = controller.UsesBluetoothMicrophone
            ? "Bluetooth イヤホンのマイクでは、声の登録はいりません。押している間だけ聞き取るので、そのまま次へ進んでください。"
            : "あなたの声だけに反応するように、短い文を 3 回読み上げて覚えさせます（1 分ほど）。テレビの音やほかの人の声では動きません。";
        EnrollButton.Content = enrolled && !controller.UsesBluetoothMicrophone ? "登録し直す" : "自分の声を登録する";
        EnrollButton.IsEnabled = !controller.UsesBluetoothMicrophone;
        // Next stays disabled until the current step's requirement is met.
        NextButton.IsEnabled = step switch
        {
            StepLogin => loggedIn,
            StepVoice => enrolled,
            _ => true
        };
        TryButton.Content = controller.IsStandbyOn ? "待機をやめる" : "待機を始める";
    }

    private void OnSetupChanged()
    {
        // 画面を閉じるときに別ウィンドウでのログインが完了しても、もう案内しない。
        if (!IsLoaded && !IsVisible) return;
        UpdateStep();
        // Advances automatically when login or enrollment finishes elsewhere. Activate brings this
        // window forward after a login done in another window.
        if (step == StepLogin && controller.IsLoggedIn)
        {
            Go(NeedsVoice ? StepVoice : StepTry);
            Activate();
        }
        else if (step == StepVoice && !NeedsVoice)
        {
            Go(StepTry);
        }
    }

    private void OnStateChanged()
    {
        TryButton.Content = controller.IsStandbyOn ? "待機をやめる" : "待機を始める";
        if (step == StepTry && controller.State == AppState.Listening)
            TryStatus.Show(StatusKind.Success, "待機中です。話しかけてみてください。");
    }

    private void OnLevel(float level)
    {
        if (step != StepTry) return;
        // Level is treated as linear amplitude. 0.1 gives -20 dB and a bar value of 0.8. 0 is
        // floored at 1e-5, which gives -100 dB and a clamped bar value of 0.
        var db = 20 * Math.Log10(Math.Max(level, 1e-5));
        LevelBar.Value = Math.Clamp((db + 60) / 50, 0, 1); // -60〜-10 dB をバーに写す
    }

    private void OnNotice(string message, NoticeKind kind)
    {
        if (step != StepTry) return;
        TryStatus.Show(kind switch
        {
            NoticeKind.Warning => StatusKind.Warning,
            NoticeKind.Error => StatusKind.Error,
            _ => StatusKind.None
        }, message);
    }

    private async void StartEnrollment()
    {
        // Standby is stopped and awaited before the modal enrollment dialog opens. After the
        // dialog closes, the setup event is raised so other listeners refresh, and this window
        // moves on if a voiceprint now exists.
        if (controller.IsStandbyOn) await controller.StopStandbyAsync();
        new VoiceEnrollWindow(controller) { Owner = this }.ShowDialog();
        controller.RaiseSetupStateChanged();
        UpdateStep();
        if (!NeedsVoice) Go(StepTry);
    }

    private void ToggleTry()
    {
        // The same button stops practice when standby is on or practice is active.
        if (controller.IsStandbyOn || practicing) { StopPractice(); return; }
        var problem = controller.GetSetupProblem();
        // When there is a setup problem, it is shown and settings are opened instead of starting
        // standby.
        if (problem != null)
        {
            TryStatus.Show(StatusKind.Warning, problem);
            openSettings();
            return;
        }
        practicing = true;
        SetPracticeText("");
        // Recognized text goes to AppendPractice until StopPractice calls SetPractice(null).
        controller.SetPractice(AppendPractice);
        TryStatus.Show(StatusKind.Busy, "マイクを開いています…");
        controller.StartStandby();
    }

    private void StopPractice()
    {
        if (controller.IsStandbyOn) controller.StopStandbyAsync();
        // Standby is stopped even if it was not started here. The remaining steps run only for
        // practice that ToggleTry started.
        if (!practicing) return;
        practicing = false;
        controller.SetPractice(null);
        LevelBar.Value = 0;
        TryStatus.Clear();
        TryButton.Content = "待機を始める";
    }

    private void OpenGuide()
    {
        try
        {
            // A ServerException from this call is shown in the try status instead of propagating.
            UiHelpers.OpenUrl(controller.Server.PageUrl("guide.html"));
        }
        catch (ServerException exception)
        {
            TryStatus.Show(StatusKind.Error, exception.Message);
        }
    }

    /// <summary>練習欄に認識した文字列を足す。</summary>
    private void AppendPractice(string text) => SetPracticeText(practiceText + text);

    private void SetPracticeText(string text)
    {
        // A 450-character text keeps only its last 400 characters.
        practiceText = text.Length > PracticeMaxLength
            ? text[^PracticeMaxLength..]
            : text;
        text = practiceText;
        var empty = text.Trim().Length == 0;
        TryText.Text = empty ? "「待機を始める」を押して、いつもの声で話しかけてみてください。" : text;
        // The placeholder uses the secondary brush resource, and real text uses the primary one.
        TryText.Foreground = (Brush)FindResource(empty ? "TextSecondary" : "TextPrimary");
    }

    /// <summary>スクリーンショット用。各案内へ送ります。</summary>
    internal IEnumerable<(string Name, Action Go)> ShotSteps()
    {
        yield return ("login", () => Go(StepLogin));
        yield return ("voice", () => Go(StepVoice));
        yield return ("try", () => Go(StepTry));
        yield return ("done", () => Go(StepDone));
    }

    protected override void OnClosed(EventArgs e)
    {
        StopPractice(); // 閉じても録音を続けない
        controller.AccountChanged -= OnSetupChanged;
        controller.SetupStateChanged -= OnSetupChanged;
        controller.StateChanged -= OnStateChanged;
        controller.LevelChanged -= OnLevel;
        controller.Notice -= OnNotice;
        base.OnClosed(e);
    }
}
