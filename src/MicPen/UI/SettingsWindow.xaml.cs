/*
 * Runs the settings window: it copies the controller's settings into a draft, fills each tab from
 * that draft or from live controller state, and writes the result back through the controller only
 * when Save is pressed. Account, contract, usage, practice, job words and update state are read
 * live and redrawn when controller events fire. Long-running work (social login, practice rounds,
 * phrase listening, update checks, log upload) is async and guarded by the closed flag so nothing
 * touches controls after the window closes. The microphone meter and the practice page both ask
 * the controller to hold the microphone through SetMicrophoneTest, and OnClosed releases that hold
 * and unsubscribes every controller event.
 */
using System.Globalization;
using System.Windows;
using MicPen.Audio;
using MicPen.Core;
using MicPen.Transcription;
using Wpf = System.Windows.Controls;

namespace MicPen.UI;

public partial class SettingsWindow : System.Windows.Window
{
    /// <summary>
    /// 話しているあいだに定型文が差し込まれてしまうのは、この長さより短い言い方です。
    /// </summary>
    private const int ShortPhraseLength = 6;

    /// <summary>
    /// Shared application object; every action on this window goes through it, and its events drive
    /// the live parts of the view.
    /// </summary>
    private readonly AppController controller;
    /// <summary>
    /// Snapshot of the settings taken when the window opened. Save compares the boxes against it to
    /// tell what the user actually edited, so it must not be changed after construction.
    /// </summary>
    private readonly AppSettings draft;
    /// <summary>
    /// Set in OnClosed; every continuation after an await checks it before touching controls or
    /// showing status.
    /// </summary>
    private bool closed;

    /// <summary>閉じた時に止める、Google / Microsoft / LINE でのログイン。</summary>
    private CancellationTokenSource? socialLogin;

    /// <summary>契約が有効でないと出しているか。ウィンドウに戻った時に確かめ直す。</summary>
    private bool showingInactive;

    /// <summary>声の登録のさなかは、もう 1 つ開かない。</summary>
    private bool enrolling;

    /// <summary>「指定なし」の表示。</summary>
    private const string NoJobChoice = "職業なし";

    /// <summary>結果を見せておく間 (ミリ秒)。</summary>
    private const int PracticeResultMs = 1200;

    /// <summary>EXP バーの長さ。XAML の幅 (Width) と、ここで伸ばす長さの両方に使う。</summary>
    private const double ExpBarWidth = 320;

    /// <summary>練習のさなか。もう一度押したら、練習をやめる。</summary>
    private CancellationTokenSource? practiceRun;

    /// <summary>いま聞いている 1 つの言い方。</summary>
    private CancellationTokenSource? practiceItem;

    /// <summary><see cref="AppController.SetMicrophoneTest"/> に渡した、とめているかどうか。</summary>
    private bool practiceBlocking;

    /// <summary>定型文の言い方を聞き取る長さ (秒)。</summary>
    private const int ListenSeconds = 3;

    /// <summary>聞き取っているあいだは、もう 1 つ取らない。</summary>
    private bool listening;

    /// <summary>これより大きい音なら「聞こえています」と出す (dB)。</summary>
    private const double HeardDb = -50;

    /// <summary>
    /// Meter caption shown while the microphone test is running but nothing loud enough has been
    /// heard recently.
    /// </summary>
    private const string MicTestIdleText = "話すと動きます";

    /// <summary>
    /// Recorder for the level meter on the voice page; non-null exactly while a test is running.
    /// </summary>
    private AudioRecorder? microphoneTest;
    /// <summary>
    /// Device name the running test was opened with (null for the default microphone), used to
    /// decide whether a new selection needs a restart.
    /// </summary>
    private string? testingMicrophone;
    /// <summary>
    /// Smoothed meter value in 0..1, carried between level callbacks.
    /// </summary>
    private double meterLevel;
    /// <summary>
    /// Environment.TickCount64 of the last sample at or above HeardDb; 0 means nothing heard since
    /// the test started.
    /// </summary>
    private long lastHeardTick;

    /// <summary>
    /// One entry per snippet row on screen, including blank rows, in display order; ReadSnippets
    /// and the row-count limits are computed from it.
    /// </summary>
    private readonly List<(Wpf.TextBox Phrase, Wpf.TextBox Text)> snippetRows = [];

    /// <summary>
    /// Preset job buttons; LoadJob shows recent jobs only when they are not already in this list.
    /// </summary>
    private static readonly string[] JobChoices = ["エンジニア", "営業", "看護師", "税理士", "医師", "弁護士", "学生"];

    /// <summary>
    /// Builds the window from the controller. Load* calls wire handlers and fill controls, and
    /// LoadAccount and LoadJob also subscribe to controller events that OnClosed removes.
    /// </summary>
    internal SettingsWindow(AppController controller)
    {
        this.controller = controller;
        // Edits go into this clone, so Cancel leaves controller.Settings untouched.
        draft = controller.Settings.Clone();

        InitializeComponent();
        Icon = IconFactory.Render(64, IconFactory.IdleColor);

        LoadAccount();
        LoadVoice();
        LoadVoiceKeys();
        LoadJob();
        LoadSnippets();
        LoadMicrophone();
        LoadGeneral();
        LoadPractice();

        SaveButton.Click += (_, _) => Save();
        // Nothing is applied until Save, so closing here discards the draft.
        CancelButton.Click += (_, _) => Close();   // 保存せずに閉じる
        TabList.SelectionChanged += (_, _) => ShowPage(TabList.SelectedIndex);
        // Applies the initial tab once, because SelectionChanged does not fire for the selection
        // XAML sets.
        ShowPage(TabList.SelectedIndex);
    }

    /// <summary>
    /// Tab order as the TabList indexes them; StartVoiceEnrollment, UpdatePracticeBlock and
    /// UpdateMicrophoneTest find their tab with Array.IndexOf on this array.
    /// </summary>
    private FrameworkElement[] Pages => [AccountPage, VoicePage, WordsPage, PracticePage];

    /// <summary>
    /// Shows only the page at index and collapses the rest. An out-of-range index such as -1 (no
    /// selection) falls back to the first page.
    /// </summary>
    private void ShowPage(int index)
    {
        var pages = Pages;
        if (index < 0 || index >= pages.Length) index = 0;
        for (int i = 0; i < pages.Length; i++)
            pages[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fills the account tab and subscribes to account and practice changes; the email box starts
    /// from the saved login email.
    /// </summary>
    private void LoadAccount()
    {
        EmailBox.Text = controller.Settings.LoginEmail ?? "";
        LoginButton.Click += (_, _) => Login();
        LogoutButton.Click += (_, _) => Logout();
        OpenAccountPageButton.Click += (_, _) => OpenAccountPage();
        SignupButton.Click += (_, _) => OpenPage("signup");
        SignupLink.Click += (_, _) => OpenPage("signup");
        ForgotLink.Click += (_, _) => OpenPage("password/forgot");
        // Enter in the email box moves focus to the password box, and Enter in the password box
        // submits.
        EmailBox.PreviewKeyDown += (_, e) => OnEnter(e, () => PasswordInput.Focus());
        PasswordInput.PreviewKeyDown += (_, e) => OnEnter(e, Login);
        // Both handlers are removed in OnClosed so the controller does not keep this window alive.
        controller.AccountChanged += UpdateAccountView;
        controller.PracticeChanged += OnPracticeChanged;
        UpdateAccountView();
        LoadSocialLogin();
    }

    /// <summary>
    /// The three provider buttons, used to disable the others during a login and to decide whether
    /// the social row is shown at all.
    /// </summary>
    private Wpf.Button[] SocialButtons => [GoogleLoginButton, MicrosoftLoginButton, LineLoginButton];

    /// <summary>
    /// Wires the provider buttons and asks the server in the background which providers it offers.
    /// </summary>
    private void LoadSocialLogin()
    {
        GoogleLoginButton.Click += (_, _) => SocialLogin("google", GoogleLoginButton);
        MicrosoftLoginButton.Click += (_, _) => SocialLogin("microsoft", MicrosoftLoginButton);
        LineLoginButton.Click += (_, _) => SocialLogin("line", LineLoginButton);
        _ = RefreshLoginProvidersAsync();
    }

    /// <summary>
    /// Fire-and-forget: a server error only logs and leaves the email-code login in place; closed
    /// stops it from redrawing a dead window.
    /// </summary>
    private async Task RefreshLoginProvidersAsync()
    {
        try
        {
            var providers = await controller.Server.GetLoginProvidersAsync(default);
            if (!closed) ShowLoginProviders(providers);
        }
        catch (ServerException ex)
        {
            Log.Info($"ログインの入り方を聞けなかったので、メールのコードだけにします（{ex.Status} {ex.Code}）");
        }
    }

    /// <summary>
    /// Shows a button only for each provider name the server listed. When none is shown the whole
    /// social row is hidden and the email row takes the "first row" style so its top edge is drawn
    /// like the first item of the group.
    /// </summary>
    private void ShowLoginProviders(IReadOnlyList<string> providers)
    {
        GoogleLoginButton.Visibility = providers.Contains("google") ? Visibility.Visible : Visibility.Collapsed;
        MicrosoftLoginButton.Visibility = providers.Contains("microsoft") ? Visibility.Visible : Visibility.Collapsed;
        LineLoginButton.Visibility = providers.Contains("line") ? Visibility.Visible : Visibility.Collapsed;
        SocialLoginRow.Visibility = SocialButtons.Any(b => b.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
        EmailLoginRow.Style = (Style)FindResource(SocialLoginRow.Visibility == Visibility.Visible ? "GroupRow" : "GroupRowFirst");
    }

    /// <summary>
    /// Starts a browser login for one provider, or cancels the one already running. During a run
    /// the clicked button reads "stop" and the other two are disabled, so a second click can only
    /// come from that same button and lands in the cancel branch.
    /// </summary>
    private async void SocialLogin(string provider, Wpf.Button button)
    {
        if (socialLogin is { } running)
        {
            running.Cancel();
            return;
        }
        // The local run keeps the token source reachable for Dispose in finally, after the field
        // has been cleared.
        var run = socialLogin = new CancellationTokenSource();
        // Original caption, restored when the login ends however it ends.
        object label = button.Content;
        button.Content = "やめる";
        foreach (var other in SocialButtons)
            other.IsEnabled = other == button;
        SetLoginBusy(true);
        try
        {
            SocialLoginStatus.Show(StatusKind.Busy, "ブラウザでログインしてください");
            await controller.LoginWithProviderAsync(provider, run.Token);
            if (!closed) SocialLoginStatus.Clear();
        }
        catch (OperationCanceledException)
        {
            // A cancel chosen by the user, or the cancel OnClosed sends, is not an error; the
            // status is just cleared.
            if (!closed) SocialLoginStatus.Clear();
        }
        catch (ServerException ex)
        {
            if (!closed) SocialLoginStatus.Show(StatusKind.Error, ex.Message);
        }
        finally
        {
            // Cleared before the controls are re-enabled so the next click starts a new login
            // instead of cancelling a finished one.
            socialLogin = null;
            run.Dispose();
            if (!closed)
            {
                button.Content = label;
                foreach (var other in SocialButtons)
                    other.IsEnabled = true;
                SetLoginBusy(false);
            }
        }
    }

    /// <summary>
    /// Runs action only for the Enter key and marks the key handled so the box does not also
    /// process it.
    /// </summary>
    private static void OnEnter(System.Windows.Input.KeyEventArgs e, Action action)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        action();
    }

    /// <summary>
    /// Switches between the login panel and the account panel. A logged-in user triggers a fresh
    /// contract lookup each time the account changes; a logged-out user whose login expired gets a
    /// warning instead of a silent logout.
    /// </summary>
    private void UpdateAccountView()
    {
        if (closed) return;
        bool loggedIn = controller.IsLoggedIn;
        LoginPanel.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
        AccountPanel.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        if (loggedIn)
        {
            AccountEmailText.Text = controller.Settings.LoginEmail ?? "";
            _ = RefreshContractAsync();
            return;
        }
        if (controller.IsLoginExpired)
            LoginStatus.Show(StatusKind.Warning, "ログインが切れました。もう一度ログインしてください。");
    }

    /// <summary>
    /// Shows a placeholder, asks the controller for the account, and fills contract and usage.
    /// Usage is passed only for an active account, so an inactive one hides the points line.
    /// </summary>
    private async Task RefreshContractAsync()
    {
        ContractText.Text = "確認しています…";
        ContractText.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary");
        AccountStatus.Clear();
        try
        {
            var account = await controller.GetAccountAsync();
            if (account != null)
            {
                ShowContract(account.Active, account.Status, account.Plan, account.CancelAt);
                ShowUsage(account.Active ? account.Usage : null);
            }
        }
        catch (ServerException ex)
        {
            if (closed) return;
            ContractText.Text = "確認できませんでした";
            AccountStatus.Show(StatusKind.Warning, ex.Message);
        }
    }

    /// <summary>
    /// Builds the contract line from the account fields. Order of cases: active with a cancel date
    /// shows the last usable date; otherwise trialing, active, never subscribed ("none" or empty
    /// status), else ended. Example: inactive, status "none", plan "Basic" gives only the
    /// not-yet-subscribed text, because the plan name is dropped when neverSubscribed.
    /// </summary>
    private void ShowContract(bool active, string status, string plan, DateTimeOffset? cancelAt = null)
    {
        if (closed) return;
        bool neverSubscribed = !active && status is "none" or "";
        // Remembered so the Activated handler in LoadPractice rechecks the contract when the user
        // comes back to the window.
        showingInactive = !active;
        // The signup button is shown for any inactive account, including one whose contract has
        // ended.
        SignupButton.Visibility = !active ? Visibility.Visible : Visibility.Collapsed;
        if (active && cancelAt is { } end)
        {
            string until = $"解約済み（{end.ToLocalTime():yyyy年M月d日}まで使えます）";
            ContractText.Text = plan.Length > 0 ? plan + "・" + until : until;
        }
        else
        {
            string state = active && status == "trialing" ? "無料お試し中"
                : active ? "有効"
                : neverSubscribed ? "お申し込みがまだです"
                : "契約が終わっています";
            ContractText.Text = plan.Length > 0 && !neverSubscribed ? plan + "（" + state + "）" : state;
        }
        ContractText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimary");
        // Inactive accounts get no extra status; only an active "past_due" account gets the
        // payment warning.
        if (!active)
        {
            AccountStatus.Clear();
            return;
        }
        if (status == "past_due")
        {
            AccountStatus.Show(StatusKind.Warning, "お支払いが確認できていません。会員ページで確認してください。");
            return;
        }
        AccountStatus.Clear();
    }

    /// <summary>
    /// Null hides the usage row. MonthText has its "remaining" prefix stripped because the label
    /// next to it already says what the number is.
    /// </summary>
    private void ShowUsage(UsageStatus? usage)
    {
        if (closed) return;
        var visibility = usage == null ? Visibility.Collapsed : Visibility.Visible;
        UsageLabel.Visibility = visibility;
        UsageText.Visibility = visibility;
        UsageText.Text = usage == null ? "" : usage.MonthText.Replace("残り ", "");
        UsageText.ToolTip = "1 ポイント = 文字にした音声 1 分";
    }

    /// <summary>
    /// Checks the form, then logs in with email and password. The email check is only a shape test:
    /// after trimming it must be non-empty, contain '@' and have no whitespace inside.
    /// </summary>
    private async void Login()
    {
        string email = EmailBox.Text.Trim();
        if (email.Length == 0 || !email.Contains('@') || email.Any(char.IsWhiteSpace))
        {
            LoginStatus.Show(StatusKind.Warning, "メールアドレスを入れてください。");
            EmailBox.Focus();
            return;
        }
        if (PasswordInput.Password.Length == 0)
        {
            LoginStatus.Show(StatusKind.Warning, "パスワードを入れてください。");
            PasswordInput.Focus();
            return;
        }
        SetLoginBusy(true);
        LoginStatus.Show(StatusKind.Busy, "確かめています…");
        try
        {
            // On success the account panel appears through the AccountChanged event, so only the
            // status and the password are cleared here.
            await controller.LoginWithPasswordAsync(email, PasswordInput.Password);
            if (closed) return;
            LoginStatus.Clear();
            // The password is not kept in the box after a successful login.
            PasswordInput.Clear();
        }
        catch (ServerException ex)
        {
            if (!closed) LoginStatus.Show(StatusKind.Error, ex.Message);
        }
        finally
        {
            // On failure the typed password stays so the user can correct it.
            if (!closed) SetLoginBusy(false);
        }
    }

    /// <summary>
    /// Asks first, then logs out; the button is disabled for the duration so a second logout cannot
    /// start.
    /// </summary>
    private async void Logout()
    {
        if (System.Windows.MessageBox.Show(this, "ログアウトしますか？ もう一度ログインするまで、音声入力は使えません。", "MicPen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        LogoutButton.IsEnabled = false;
        try
        {
            await controller.LogoutAsync();
            if (!closed) LoginStatus.Clear();
        }
        finally
        {
            if (!closed) LogoutButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Locks the email form while any login runs; SocialLogin uses it too, so an email login cannot
    /// start during a browser login.
    /// </summary>
    private void SetLoginBusy(bool busy)
    {
        LoginButton.IsEnabled = !busy;
        EmailBox.IsEnabled = !busy;
        PasswordInput.IsEnabled = !busy;
    }

    /// <summary>
    /// Opens the member page from a link the controller fetches. A null link falls back to the
    /// plain account page URL; a failure to open the link is logged and shown, and the button is
    /// re-enabled in every case.
    /// </summary>
    private async void OpenAccountPage()
    {
        OpenAccountPageButton.IsEnabled = false;
        try
        {
            var link = await controller.AccountLinkAsync();
            if (closed) return;
            if (link == null)
            {
                OpenPage("account");
                return;
            }
            try
            {
                UiHelpers.OpenUrl(link);
            }
            catch (Exception ex)
            {
                Log.Warn("会員ページを開けませんでした", ex);
                AccountStatus.Show(StatusKind.Error, "会員ページを開けませんでした。");
            }
        }
        finally
        {
            if (!closed) OpenAccountPageButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens a server page in the browser and returns whether it worked. Errors go to the given
    /// status, or when none is given to the login or account status, whichever panel is visible.
    /// </summary>
    private bool OpenPage(string path, StatusText? status = null)
    {
        try
        {
            UiHelpers.OpenUrl(controller.Server.PageUrl(path));
            return true;
        }
        catch (ServerException ex)
        {
            (status ?? (LoginPanel.IsVisible ? LoginStatus : AccountStatus)).Show(StatusKind.Error, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Fills the talk-mode and talk-key boxes from the draft. Values are bool for the mode and key
    /// names for the key; the default key's label carries a "recommended" mark.
    /// </summary>
    private void LoadTalkMode()
    {
        TalkModeBox.ItemsSource = new List<ComboOption>
        {
            new(false, "話し出したら入る（待機）"),
            new(true, "キーを押している間だけ"),
        };
        TalkModeBox.SelectedValue = draft.HoldToTalk;
        TalkKeyBox.ItemsSource = AppSettings.TalkKeys
            .Select(k => new ComboOption(k.Name, k.Name == AppSettings.DefaultTalkKey ? k.Name + "（おすすめ）" : k.Name))
            .ToList();
        TalkKeyBox.SelectedValue = draft.TalkKeyName;
        TalkModeBox.SelectionChanged += (_, _) => UpdateTalkMode();
        TalkKeyBox.SelectionChanged += (_, _) => UpdateTalkMode();
        UpdateTalkMode();
    }

    /// <summary>
    /// The key row is shown only in hold-to-talk mode, and the hint names the selected key, falling
    /// back to the default key when nothing is selected.
    /// </summary>
    private void UpdateTalkMode()
    {
        bool hold = TalkModeBox.SelectedValue as bool? ?? false;
        TalkKeyRow.Visibility = hold ? Visibility.Visible : Visibility.Collapsed;
        TalkModeHint.Text = hold
            ? "「" + (TalkKeyBox.SelectedValue as string ?? AppSettings.DefaultTalkKey) + "」キーを押している間だけ聞き取り、離すと入れ終えます"
            : "待機を始めると、自分の声で話し出したときに入ります";
    }

    /// <summary>
    /// Fills the voice tab: talk mode, sensitivity, enrollment status and its buttons.
    /// </summary>
    private void LoadVoice()
    {
        LoadTalkMode();
        VoiceSensitivityBox.ItemsSource = AppSettings.VoiceSensitivityLevels
            .Select(l => new ComboOption(l.Level, l.Description))
            .ToList();
        VoiceSensitivityBox.SelectedValue = draft.VoiceSensitivity;
        // A saved sensitivity that is not in the current list leaves no selection, so the default
        // level is selected instead.
        if (VoiceSensitivityBox.SelectedIndex < 0) VoiceSensitivityBox.SelectedValue = AppSettings.DefaultVoiceSensitivity;
        UpdateVoiceStatus();
        EnrollVoiceButton.Click += (_, _) => OpenVoiceEnrollment(false);
        DeleteVoiceButton.Click += (_, _) => DeleteVoice();
        ForgetVoiceButton.Click += (_, _) => ForgetLearnedVoices();
    }

    /// <summary>
    /// Redraws the voice status from the stored voiceprint. Three cases: none stored, stored but
    /// made for an older model (StandbyModels.IsCurrent false), or current. The learned-voice count
    /// and its forget button are shown only once a voiceprint exists, and forget is disabled at
    /// zero.
    /// </summary>
    private void UpdateVoiceStatus()
    {
        var voiceprint = controller.Voiceprints.Load();
        bool enrolled = voiceprint != null;
        int learned = controller.LearnedVoiceCount;
        LearnedVoiceText.Text = $"覚えた声 {learned} 件";
        LearnedVoiceText.Visibility = enrolled ? Visibility.Visible : Visibility.Collapsed;
        ForgetVoiceButton.Visibility = enrolled ? Visibility.Visible : Visibility.Collapsed;
        ForgetVoiceButton.IsEnabled = learned > 0;
        if (voiceprint == null)
            VoiceStatus.Show(StatusKind.Warning, "まだ登録されていません。待機を使うには、先に登録してください。");
        else if (!StandbyModels.IsCurrent(voiceprint))
            VoiceStatus.Show(StatusKind.Warning, "声の判定のしくみが新しくなりました。待機を使うには、自分の声を登録し直してください。");
        else
            VoiceStatus.Show(StatusKind.Success, "自分の声は登録済みです。");
        DeleteVoiceButton.IsEnabled = enrolled;
        EnrollVoiceButton.Content = enrolled ? "登録し直す" : "自分の声を登録する";
    }

    /// <summary>
    /// Entry point for other windows: switches to the voice tab and opens enrollment unless one is
    /// already open.
    /// </summary>
    public void StartVoiceEnrollment(bool startStandbyAfter = false)
    {
        TabList.SelectedIndex = Array.IndexOf(Pages, VoicePage);
        if (!enrolling) OpenVoiceEnrollment(startStandbyAfter);
    }

    /// <summary>
    /// Stops standby before the modal enrollment dialog, then refreshes status and tells the
    /// controller setup may have changed. Standby is restarted if it was on before, or if the
    /// caller asked for it and a current voiceprint now exists.
    /// </summary>
    private async void OpenVoiceEnrollment(bool startStandbyAfter = false)
    {
        bool wasStandby = controller.IsStandbyOn;
        if (wasStandby) await controller.StopStandbyAsync();
        enrolling = true;
        new VoiceEnrollWindow(controller) { Owner = this }.ShowDialog();
        enrolling = false;
        UpdateVoiceStatus();
        controller.RaiseSetupStateChanged();
        if (wasStandby || startStandbyAfter && controller.HasCurrentVoiceprint)
        {
            // Waits for the controller to return to Idle before starting standby again: at most
            // 200 checks 50 ms apart, so about 10 seconds, after which it starts anyway.
            for (int i = 0; i < 200 && controller.State != AppState.Idle; i++)
                await Task.Delay(50);
            controller.StartStandby();
        }
    }

    /// <summary>
    /// Deletes the voiceprint after confirmation; standby cannot run without one, so a running
    /// standby is stopped without waiting.
    /// </summary>
    private void DeleteVoice()
    {
        if (System.Windows.MessageBox.Show(this, "登録した自分の声を消しますか？ 消すと、登録し直すまで待機は使えません。", "MicPen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        controller.Voiceprints.Delete();
        UpdateVoiceStatus();
        controller.RaiseSetupStateChanged();
        if (controller.IsStandbyOn) _ = controller.StopStandbyAsync();
    }

    /// <summary>
    /// Clears learned voices after confirmation. The button is disabled during the call, and
    /// UpdateVoiceStatus afterwards sets it from the new count.
    /// </summary>
    private async void ForgetLearnedVoices()
    {
        if (System.Windows.MessageBox.Show(this, "覚えた声を消しますか？ 登録のときに読み上げた声は残ります。", "MicPen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        ForgetVoiceButton.IsEnabled = false;
        await controller.ForgetLearnedVoicesAsync();
        if (!closed) UpdateVoiceStatus();
    }

    /// <summary>
    /// Loads the enter phrase and re-checks its length on every keystroke.
    /// </summary>
    private void LoadVoiceKeys()
    {
        EnterPhraseBox.Text = draft.EnterPhrase;
        EnterPhraseBox.TextChanged += (_, _) => UpdateVoiceKeysStatus();
        UpdateVoiceKeysStatus();
    }

    /// <summary>
    /// Builds the job choice buttons in the order: "no job", recent jobs that are not presets, then
    /// the presets. Clicking one only fills the box; the job takes effect on Save.
    /// </summary>
    private void LoadJob()
    {
        JobBox.MaxLength = AppSettings.MaxJobLength;
        foreach (string choice in draft.RecentJobs.Where(j => !JobChoices.Contains(j)).Prepend(NoJobChoice).Concat(JobChoices))
        {
            var button = new Wpf.Button
            {
                Content = choice,
                MinWidth = 0,
                MinHeight = 24,
                Padding = new Thickness(10, 0, 10, 0),
                FontSize = 12,
                Margin = new Thickness(0, 0, 6, 6),
            };
            button.Click += (_, _) =>
            {
                // The "no job" button empties the box, which Save turns into a null job.
                JobBox.Text = choice == NoJobChoice ? "" : choice;
                JobBox.Focus();
                JobBox.CaretIndex = JobBox.Text.Length;
            };
            JobChoiceList.Children.Add(button);
        }
        JobBox.Text = draft.Job ?? "";
        JobBox.TextChanged += (_, _) => UpdateJobStatus();
        // Removed in OnClosed.
        controller.SettingsChanged += OnSettingsChanged;
        UpdateJobStatus();
        UpdateStyleChoices();
    }

    /// <summary>
    /// Settings events may come from another thread, so the redraw is posted to the dispatcher and
    /// skipped if the window closed meanwhile.
    /// </summary>
    private void OnSettingsChanged()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (closed) return;
            UpdateJobStatus();
            UpdateStyleChoices();
        }));
    }

    /// <summary>
    /// Rebuilds the style buttons from scratch each time: an empty entry first for "no style",
    /// translation styles labelled as translations, and other styles with their practice level. The
    /// live current style is highlighted.
    /// </summary>
    private void UpdateStyleChoices()
    {
        StyleChoiceList.Children.Clear();
        string current = controller.Settings.CurrentStyle;
        foreach (string style in AppSettings.Styles.Prepend(""))
        {
            string label = style.Length == 0 ? AppSettings.NoStyleName
                : AppSettings.IsTranslation(style) ? style + "に訳す"
                : $"{style}  Lv.{controller.Practice.LevelOfStyle(style)}";
            var button = new Wpf.Button
            {
                Content = label,
                MinWidth = 0,
                MinHeight = 24,
                Padding = new Thickness(10, 0, 10, 0),
                FontSize = 12,
                Margin = new Thickness(0, 0, 6, 6),
            };
            if (style == current) button.Style = (Style)FindResource("PrimaryButton");
            button.MinWidth = 0;
            // A style click changes the controller's settings at once rather than the draft;
            // OnSettingsChanged then rebuilds these buttons.
            button.Click += (_, _) => controller.ChangeStyle(style);
            StyleChoiceList.Children.Add(button);
        }
    }

    /// <summary>
    /// Job status, chosen in order: empty box clears it; a box that differs from the saved job says
    /// words are prepared on save; a saved job with a word list shows the word count and level;
    /// otherwise it asks for login, or shows that words are being prepared.
    /// </summary>
    private void UpdateJobStatus()
    {
        string job = JobBox.Text.Trim();
        var settings = controller.Settings;
        if (job.Length == 0)
        {
            JobStatus.Clear();
            return;
        }
        if (job != (settings.Job ?? ""))
        {
            JobStatus.Show(StatusKind.None, "保存すると、この仕事の言葉を用意します。");
            return;
        }
        if (settings.JobWords.TryGetValue(job, out var words))
        {
            JobStatus.Show(StatusKind.Success, $"「{job}」の言葉 {words.Count} 語を、聞き取りのヒントにしています（Lv.{controller.Practice.LevelOfJob(job)}）。");
            return;
        }
        if (!controller.IsLoggedIn)
        {
            JobStatus.Show(StatusKind.Warning, "仕事の言葉を用意するには、ログインしてください（アカウント）。");
            return;
        }
        JobStatus.Show(StatusKind.Busy, "この仕事の言葉を用意しています…");
    }

    /// <summary>
    /// Wires the practice tab. The practice button toggles: while a round runs a click cancels it,
    /// otherwise it starts one.
    /// </summary>
    private void LoadPractice()
    {
        PracticeButton.Click += (_, _) =>
        {
            if (practiceRun is { } run)
            {
                run.Cancel();
                return;
            }
            _ = RunPracticeAsync();
        };
        ResetLevelButton.Click += (_, _) => ResetLevel();
        // The microphone hold for practice depends on the selected tab and window focus, so it is
        // recomputed on each of these events.
        TabList.SelectionChanged += (_, _) => UpdatePracticeBlock();
        Activated += (_, _) => UpdatePracticeBlock();
        // Returning to the window after an inactive contract was shown rechecks the contract once;
        // the flag is cleared first so repeated activations do not refetch.
        Activated += (_, _) =>
        {
            if (!showingInactive || !controller.IsLoggedIn) return;
            showingInactive = false;
            _ = RefreshContractAsync();
        };
        Deactivated += (_, _) => UpdatePracticeBlock();
        UpdatePracticeView();
    }

    /// <summary>
    /// Posted to the dispatcher for the same reason as OnSettingsChanged.
    /// </summary>
    private void OnPracticeChanged()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!closed) UpdatePracticeView();
        }));
    }

    /// <summary>
    /// Redraws level, EXP bar and counters from the controller's practice state. The bar width is
    /// proportional: with Into 30 and Needed 120 it is 320 * 30 / 120 = 80; at max level it is full
    /// width.
    /// </summary>
    private void UpdatePracticeView()
    {
        var practice = controller.Practice;
        var state = practice.State;
        LevelLabel.Text = state.IsMax ? "最高レベル" : "";
        LevelText.Text = state.Level.ToString(CultureInfo.InvariantCulture);
        ExpBar.Width = state.IsMax ? ExpBarWidth : ExpBarWidth * state.Into / state.Needed;
        string next = state.IsMax ? "最高レベルです" : $"次のレベルまで {state.Needed - state.Into} EXP";
        string job = controller.Settings.CurrentJob;
        PracticeLevelText.Text = job.Length > 0 ? $"{job}\u3000Lv.{state.Level}" : $"いまのレベル\u3000Lv.{state.Level}";
        PracticeNextText.Text = state.IsMax
            ? "最高レベルです"
            : $"練習すると EXP がたまって、レベルが上がります（次のレベルまで {state.Needed - state.Into} EXP）";
        TipText.Text = practice.SpeakingTip ?? "";
        TipText.Visibility = practice.SpeakingTip == null ? Visibility.Collapsed : Visibility.Visible;
        VoiceLevelText.Text = controller.Voiceprints.Exists ? $"覚えた声 {controller.LearnedVoiceCount}" : "";
        int words = controller.Settings.Vocabulary.Count;
        // The pending count appears only when some words are still being checked.
        WordCountText.Text = practice.PendingCount > 0 ? $"覚えた言葉 {words}・確かめ中 {practice.PendingCount}" : $"覚えた言葉 {words}";
        ExpText.Text = next;
    }

    /// <summary>
    /// Holds the microphone while a round runs, or while the practice tab is on screen in the
    /// active window. The controller is called only when the wanted state differs from the last one
    /// sent, so hold and release alternate.
    /// </summary>
    private void UpdatePracticeBlock()
    {
        bool showing = IsActive && TabList.SelectedIndex == Array.IndexOf(Pages, PracticePage);
        // Once closed, block is always false, so the call from OnClosed releases any hold.
        bool block = !closed && (practiceRun != null || showing);
        if (block == practiceBlocking) return;
        practiceBlocking = block;
        controller.SetMicrophoneTest(block);
    }

    /// <summary>
    /// Runs one practice round: without a login it only shows a warning. Otherwise it takes a round
    /// of items, listens for each in turn, shows the outcome, pauses, then moves on. Cancelling the
    /// run token stops both the current item and the pause.
    /// </summary>
    private async Task RunPracticeAsync()
    {
        PracticeCard.Visibility = Visibility.Visible;
        if (!controller.IsLoggedIn)
        {
            PracticeCountText.Text = "";
            PracticePhraseText.Text = "";
            PracticeStatus.Show(StatusKind.Warning, "練習するには、ログインしてください（アカウント）。");
            return;
        }
        // Set before UpdatePracticeBlock so the hold counts the running round even when the
        // practice tab is not in view.
        var run = practiceRun = new CancellationTokenSource();
        UpdatePracticeBlock();
        PracticeButton.Content = "やめる";
        var items = controller.Practice.NextRound(controller.Settings.Keywords, PracticeBook.RoundSize);
        controller.StartPracticeRound();
        try
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                PracticeCountText.Text = $"{i + 1} / {items.Count}\u3000この言葉を言ってください";
                PracticePhraseText.Text = item.Phrase;
                PracticeLevelBar.Width = 0;
                PracticeStatus.Show(StatusKind.Busy, "聞いています…");
                int levelBefore = controller.Practice.Level;
                PracticeOutcome outcome;
                // Each item gets a token linked to the run, so cancelling the run also ends the
                // item in progress.
                using (var itemRun = practiceItem = CancellationTokenSource.CreateLinkedTokenSource(run.Token))
                {
                    try
                    {
                        outcome = await controller.PracticeOnceAsync(item, ShowPracticeLevel, itemRun.Token);
                    }
                    finally
                    {
                        // Cleared even when the item throws, so it never points at a disposed
                        // source.
                        practiceItem = null;
                    }
                }
                if (closed) return;
                UpdatePracticeView();
                PracticeLevelBar.Width = 0;
                // Outcome shown in priority order: level up, then a hit, then nothing heard, then
                // what was heard instead.
                if (controller.Practice.Level > levelBefore)
                    PracticeStatus.Show(StatusKind.Success, $"レベルアップ！\u3000Lv.{controller.Practice.Level}（+{outcome.GainedExp} EXP）");
                else if (outcome.Hit)
                    PracticeStatus.Show(StatusKind.Success, $"聞き取れました（+{outcome.GainedExp} EXP）");
                else if (outcome.Heard.Length == 0)
                    PracticeStatus.Show(StatusKind.Warning, "聞き取れませんでした。次に進みます。");
                else
                    PracticeStatus.Show(StatusKind.None, "「" + outcome.Heard + "」と聞こえました。また練習に出します");
                // Pause so the user can read the result; it uses the run token so "stop" takes
                // effect during the pause too.
                await Task.Delay(PracticeResultMs, run.Token);
            }
            PracticeCountText.Text = "";
            PracticePhraseText.Text = "おつかれさまでした";
            PracticeStatus.Clear();
        }
        catch (OperationCanceledException)
        {
            // A cancelled round hides the card instead of reporting an error.
            if (!closed) PracticeCard.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is ServerException or TranscriptionException)
        {
            if (!closed) PracticeStatus.Show(StatusKind.Error, ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error("練習を続けられませんでした", ex);
            if (!closed)
                PracticeStatus.Show(StatusKind.Error, "マイクを使えませんでした。マイクがつながっているか、ほかのアプリが使っていないかを確かめてください。");
        }
        finally
        {
            // Cleared before UpdatePracticeBlock so the hold drops when the practice tab is not
            // showing.
            practiceRun = null;
            run.Dispose();
            if (!closed)
            {
                PracticeButton.Content = "練習を始める";
                UpdatePracticeBlock();
            }
        }
    }

    /// <summary>
    /// Resets all learning only after two confirmations, both defaulting to No.
    /// </summary>
    private void ResetLevel()
    {
        if (System.Windows.MessageBox.Show(this,
                "レベルをリセットすると、レベル・経験値・練習の記録・覚えた言葉（聞き取りのヒント）がすべて消えて、はじめからになります。\n\n同じアカウントでログインしている、ほかの PC のレベルも消えます。元に戻すことはできません。\n\nリセットしますか？",
                "レベルのリセット", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        if (System.Windows.MessageBox.Show(this,
                "本当にリセットしますか？\n\n消えたレベルと覚えた言葉は、元に戻せません。声の登録と覚えた声は残ります。",
                "レベルのリセット（最後の確認）", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        controller.ResetLearning();
        UpdatePracticeView();
        PracticeStatus.Show(StatusKind.None, "レベルをリセットしました。");
    }

    /// <summary>
    /// Level callback for the practice bar; ignored once no round is running. Maps RMS to dB and
    /// 0..1 like ShowTestLevel, without smoothing.
    /// </summary>
    private void ShowPracticeLevel(float rms)
    {
        if (practiceRun == null) return;
        // -60 dB maps to 0 and -22 dB to 1. Example: rms 0.01 is -40 dB, giving (−40 + 60) / 38 ≈
        // 0.53; the 1e-5 floor keeps Log10 away from zero.
        double level = Math.Clamp((20 * Math.Log10(Math.Max(rms, 1e-5)) + 60) / 38, 0, 1);
        PracticeLevelBar.Width = ((FrameworkElement)PracticeLevelBar.Parent).ActualWidth * level;
    }

    /// <summary>
    /// Creates one row per saved snippet, and always at least one blank row so there is somewhere
    /// to type.
    /// </summary>
    private void LoadSnippets()
    {
        foreach (var snippet in draft.Snippets)
            AddSnippetRow(snippet.Phrase, snippet.Text);
        if (snippetRows.Count == 0) AddSnippetRow("", "");
        AddSnippetButton.Click += (_, _) =>
        {
            AddSnippetRow("", "").Focus();
            UpdateSnippetStatus();
        };
        UpdateSnippetStatus();
    }

    /// <summary>
    /// Adds a row with a phrase box, text box, listen button and remove button, registers it in
    /// snippetRows and returns the phrase box so the caller can focus it.
    /// </summary>
    private Wpf.TextBox AddSnippetRow(string phrase, string text)
    {
        var holder = new Wpf.StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var row = new Wpf.Grid();
        row.ColumnDefinitions.Add(new Wpf.ColumnDefinition { Width = new GridLength(150) });
        row.ColumnDefinitions.Add(new Wpf.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new Wpf.ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new Wpf.ColumnDefinition { Width = GridLength.Auto });

        var phraseBox = new Wpf.TextBox { Text = phrase, ToolTip = "言い方（例: じゅうしょ、住所）" };
        var textBox = new Wpf.TextBox { Text = text, Margin = new Thickness(8, 0, 0, 0), ToolTip = "入る文章" };
        Wpf.Grid.SetColumn(textBox, 1);

        var listen = new Wpf.Button
        {
            Content = "言って決める",
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = "押してから言い方を 1 回言うと、聞き取れた文字がそのまま入ります。もう一度押すと、別の言い方として足します。",
        };
        Wpf.Grid.SetColumn(listen, 2);
        listen.Click += (_, _) => ListenForPhrase(phraseBox, listen);

        var remove = new Wpf.Button { Content = "消す", Margin = new Thickness(8, 0, 0, 0), MinWidth = 64 };
        Wpf.Grid.SetColumn(remove, 3);
        remove.Click += (_, _) =>
        {
            SnippetList.Children.Remove(holder);
            // Rows are matched by their phrase box instance, so identical text in two rows does
            // not remove both.
            snippetRows.RemoveAll(r => r.Phrase == phraseBox);
            // Removing the last row puts back a blank one, so the list is never empty.
            if (snippetRows.Count == 0) AddSnippetRow("", "");
            UpdateSnippetStatus();
        };

        // Tooltip shows how the phrase will be recognised, or a hint about the separator when the
        // box is empty.
        void UpdatePhraseTip()
        {
            string description = DescribePhrase(phraseBox.Text);
            phraseBox.ToolTip = description.Length > 0 ? description : "言い方（「、」で区切ると別の言い方も使えます）";
        }

        phraseBox.TextChanged += (_, _) =>
        {
            UpdatePhraseTip();
            UpdateSnippetStatus();
        };
        textBox.TextChanged += (_, _) => UpdateSnippetStatus();
        UpdatePhraseTip();

        row.Children.Add(phraseBox);
        row.Children.Add(textBox);
        row.Children.Add(listen);
        row.Children.Add(remove);
        holder.Children.Add(row);
        SnippetList.Children.Add(holder);
        snippetRows.Add((phraseBox, textBox));
        return phraseBox;
    }

    /// <summary>
    /// Splits on the Japanese, ASCII and full-width commas, trims, drops empties and duplicates,
    /// and describes the result. Example: "a、b、a" gives two phrases, "a" and "b", and the "any of
    /// these" text.
    /// </summary>
    private static string DescribePhrase(string phrase)
    {
        var phrases = phrase.Split(new[] { '、', ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .Distinct()
            .ToList();
        return phrases.Count switch
        {
            0 => "",
            1 => "「" + phrases[0] + "」と言うと入ります。",
            _ => "「" + string.Join("」「", phrases) + "」のどれを言っても入ります。",
        };
    }

    /// <summary>
    /// Listens once for a spoken phrase and adds the transcript to the phrase box. The recording
    /// starts first and runs on its own; the countdown on the button only shows the ListenSeconds
    /// before the result is awaited.
    /// </summary>
    private async void ListenForPhrase(Wpf.TextBox phraseBox, Wpf.Button button)
    {
        // One listen at a time across all rows.
        if (listening) return;
        if (!controller.IsLoggedIn)
        {
            SnippetStatus.Show(StatusKind.Warning, "言って決めるには、ログインしてください（アカウント）。");
            return;
        }
        listening = true;
        object label = button.Content;
        button.IsEnabled = false;
        try
        {
            var listen = controller.ListenForPhraseAsync(ListenSeconds, null, default);
            SnippetStatus.Show(StatusKind.Busy, "聞いています。言い方を 1 回だけ言ってください。");
            for (int left = ListenSeconds; left > 0; left--)
            {
                button.Content = $"● あと {left} 秒";
                await Task.Delay(1000);
                // Closing during the countdown leaves without awaiting the recording; finally
                // still clears the listening flag.
                if (closed) return;
            }
            button.Content = "聞き取っています…";
            string heard = CleanPhrase(await listen);
            if (closed) return;
            if (heard.Length == 0)
            {
                SnippetStatus.Show(StatusKind.Warning, "聞き取れませんでした。もう一度お試しください。");
                return;
            }
            // Known when the first expansion of what was heard is among the expansions of the
            // box's current text.
            bool known = VoiceKeyDetector.ExpandPhrase(phraseBox.Text)
                .Contains(VoiceKeyDetector.ExpandPhrase(heard).FirstOrDefault() ?? "");
            // An empty box takes the heard text; otherwise a new phrase is appended after a single
            // separator, with any trailing separator trimmed first so it is not doubled.
            if (phraseBox.Text.Trim().Length == 0)
                phraseBox.Text = heard;
            else if (!known)
                phraseBox.Text = phraseBox.Text.Trim().TrimEnd('、') + "、" + heard;
            SnippetStatus.Show(StatusKind.Success, known
                ? "「" + heard + "」はもう入っています。"
                : $"「{heard}」を足しました。{DescribePhrase(phraseBox.Text)}聞き取りは漢字になったりひらがなになったりするので、あと 1〜2 回押して足しておくと確実です。");
        }
        catch (Exception ex) when (ex is ServerException or TranscriptionException)
        {
            if (!closed) SnippetStatus.Show(StatusKind.Error, ex.Message);
        }
        finally
        {
            listening = false;
            if (!closed)
            {
                button.Content = label;
                button.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Removes ASCII and full-width punctuation and Japanese quotes and commas that transcription
    /// adds, then trims. Example: "住所。" becomes "住所".
    /// </summary>
    private static string CleanPhrase(string text) =>
        new string(text.Where(c => c is not ('!' or ',' or '.' or '?' or '、' or '。' or '「' or '」' or '！' or '，' or '．' or '？')).ToArray()).Trim();

    /// <summary>
    /// True only when both lists have the same length and equal phrase and text in the same order.
    /// </summary>
    private static bool SameSnippets(IReadOnlyList<VoiceSnippet> a, IReadOnlyList<VoiceSnippet> b) =>
        a.Count == b.Count && a.Zip(b).All(p => p.First.Phrase == p.Second.Phrase && p.First.Text == p.Second.Text);

    /// <summary>
    /// Normalises a stored snippet list the same way ReadSnippets normalises the rows, so the two
    /// can be compared with SameSnippets.
    /// </summary>
    private static List<VoiceSnippet> ReadableSnippets(IEnumerable<VoiceSnippet> snippets) =>
        snippets
            .Select(s => new VoiceSnippet { Phrase = s.Phrase.Trim(), Text = s.Text.Trim() })
            .Where(s => s.Phrase.Length > 0 && s.Text.Length > 0)
            .Take(AppSettings.MaxSnippets)
            .ToList();

    /// <summary>
    /// Reads the rows into snippets: trimmed, rows with an empty phrase or text dropped, at most
    /// MaxSnippets kept.
    /// </summary>
    private List<VoiceSnippet> ReadSnippets() =>
        snippetRows
            .Select(r => new VoiceSnippet { Phrase = r.Phrase.Text.Trim(), Text = r.Text.Text.Trim() })
            .Where(s => s.Phrase.Length > 0 && s.Text.Length > 0)
            .Take(AppSettings.MaxSnippets)
            .ToList();

    /// <summary>
    /// Enables the add button only below the row limit, counting blank rows too. A short phrase
    /// warning wins over the limit note, and only the first three short phrases are named.
    /// </summary>
    private void UpdateSnippetStatus()
    {
        var snippets = ReadSnippets();
        AddSnippetButton.IsEnabled = snippetRows.Count < AppSettings.MaxSnippets;
        var shortPhrases = snippets
            .SelectMany(s => VoiceKeyDetector.ExpandPhrase(s.Phrase))
            .Where(p => p.Length < ShortPhraseLength)
            .Distinct()
            .ToList();
        if (shortPhrases.Count > 0)
        {
            SnippetStatus.Show(StatusKind.Warning, "「" + string.Join("」「", shortPhrases.Take(3)) + "」は短いので、話している途中で入ってしまうことがあります。");
            return;
        }
        if (snippetRows.Count >= AppSettings.MaxSnippets)
        {
            SnippetStatus.Show(StatusKind.None, "定型文は 10 個まで登録できます。");
            return;
        }
        SnippetStatus.Clear();
    }

    /// <summary>
    /// Same short-phrase check for the enter phrase, with its own warning text.
    /// </summary>
    private void UpdateVoiceKeysStatus()
    {
        var shortPhrases = new[] { EnterPhraseBox.Text }
            .SelectMany(p => VoiceKeyDetector.ExpandPhrase(p))
            .Where(p => p.Length < ShortPhraseLength)
            .Distinct()
            .ToList();
        if (shortPhrases.Count == 0)
        {
            VoiceKeysStatus.Clear();
            return;
        }
        VoiceKeysStatus.Show(StatusKind.Warning, "「" + string.Join("」「", shortPhrases.Take(3)) + "」は短いので、話している途中で押されることがあります。");
    }

    /// <summary>
    /// Lists the default microphone (null value) and every device found. A saved device that is not
    /// present now is added with a "not found" label, so it stays selected and Save does not
    /// silently switch to another microphone.
    /// </summary>
    private void LoadMicrophone()
    {
        var microphones = new List<ComboOption> { new(null, "Windows の既定のマイク") };
        microphones.AddRange(AudioRecorder.ListMicrophones().Select(m => new ComboOption(m.Name, m.Name)));
        string? saved = draft.MicrophoneName;
        if (saved != null && microphones.All(m => (string?)m.Value != saved))
            microphones.Add(new ComboOption(saved, saved + "（いまは見つかりません）"));
        MicrophoneBox.ItemsSource = microphones;
        MicrophoneBox.SelectedValue = draft.MicrophoneName;
        // Falls back to the default entry when the saved value matches nothing.
        if (MicrophoneBox.SelectedIndex < 0) MicrophoneBox.SelectedIndex = 0;
        MicrophoneBox.SelectionChanged += (_, _) =>
        {
            UpdateMicrophoneHint();
            // restart is true only here, so only a change of device restarts a running test.
            UpdateMicrophoneTest(true);
        };
        UpdateMicrophoneHint();
        TabList.SelectionChanged += (_, _) => UpdateMicrophoneTest();
        Activated += (_, _) => UpdateMicrophoneTest();
        Deactivated += (_, _) => UpdateMicrophoneTest();
    }

    /// <summary>
    /// Shows the Bluetooth hands-free hint for the selected device; null means the default
    /// microphone.
    /// </summary>
    private void UpdateMicrophoneHint()
    {
        MicHint.Visibility = MicrophoneInfo.IsBluetoothHandsFree(MicrophoneBox.SelectedValue as string)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs the level meter only while the window is open, active and on the voice tab. A running
    /// test is stopped when no longer wanted, or when restart is asked and the device differs; then
    /// a new one is started if wanted.
    /// </summary>
    private void UpdateMicrophoneTest(bool restart = false)
    {
        bool wanted = !closed && IsActive && TabList.SelectedIndex == Array.IndexOf(Pages, VoicePage);
        string? microphone = MicrophoneBox.SelectedValue as string;
        if (microphoneTest != null && (!wanted || restart && microphone != testingMicrophone))
            StopMicrophoneTest();
        if (!wanted || microphoneTest != null) return;

        var recorder = new AudioRecorder();
        // Level events are posted to the UI thread; the recorder is passed along so ShowTestLevel
        // can ignore events from a recorder that has since been replaced.
        recorder.LevelChanged += rms => Dispatcher.BeginInvoke(new Action(() => ShowTestLevel(recorder, rms)));
        try
        {
            // If opening the device fails, the recorder is disposed and the test stays off until
            // the next event calls this again.
            recorder.Start(microphone, false);
        }
        catch (Exception ex)
        {
            Log.Warn("設定画面でマイクを開けませんでした", ex);
            recorder.Dispose();
            MicTestText.Text = "このマイクを開けませんでした。ほかのマイクを選んでください。";
            return;
        }
        microphoneTest = recorder;
        testingMicrophone = microphone;
        // Asks the controller to hold the microphone while the meter runs.
        controller.SetMicrophoneTest(true);
        meterLevel = 0;
        lastHeardTick = 0;
        MicLevelBar.Width = 0;
        MicTestText.Text = recorder.MissingMicrophone != null
            ? "このマイクが見つからないので、既定のマイクで試しています。"
            : MicTestIdleText;
    }

    /// <summary>
    /// Stops the meter and releases the controller hold; it does nothing when no test runs, so
    /// repeated calls are harmless.
    /// </summary>
    private void StopMicrophoneTest()
    {
        var recorder = microphoneTest;
        if (recorder == null) return;
        // The field is cleared before Dispose, so level events still queued are dropped by the
        // check in ShowTestLevel.
        microphoneTest = null;
        testingMicrophone = null;
        recorder.Dispose();
        controller.SetMicrophoneTest(false);
        MicLevelBar.Width = 0;
        MicTestText.Text = "";
    }

    /// <summary>
    /// Drives the meter and the "heard" caption from one RMS sample. Uses the same dB mapping as
    /// the practice bar, then smooths: rising moves 60% of the gap, falling 15%. Example: from 0.5
    /// toward 0 it becomes 0.5 − 0.5 × 0.15 = 0.425.
    /// </summary>
    private void ShowTestLevel(AudioRecorder recorder, float rms)
    {
        if (recorder != microphoneTest) return;
        double db = 20 * Math.Log10(Math.Max(rms, 1e-5));
        double level = Math.Clamp((db + 60) / 38, 0, 1);
        meterLevel += (level - meterLevel) * (level > meterLevel ? 0.6 : 0.15);
        MicLevelBar.Width = ((FrameworkElement)MicLevelBar.Parent).ActualWidth * meterLevel;
        long now = Environment.TickCount64;
        // Sound at or above -50 dB counts as heard, and the caption keeps saying so for 1500 ms
        // after it.
        if (db >= HeardDb) lastHeardTick = now;
        bool hearing = lastHeardTick != 0 && now - lastHeardTick < 1500;
        // With a missing device the fallback message stays instead of the heard caption.
        if (recorder.MissingMicrophone == null)
            MicTestText.Text = hearing ? "聞こえています" : MicTestIdleText;
    }

    /// <summary>
    /// Loads auto-start, help, contact and update controls, and subscribes to the updater's Ready
    /// event.
    /// </summary>
    private void LoadGeneral()
    {
        AutoStartBox.IsChecked = AutoStart.IsEnabled;
        FaqButton.Click += (_, _) => OpenPage("faq.html", ContactStatus);
        ContactButton.Click += (_, _) => Contact();
        VersionText.Text = "バージョン " + AppUpdater.CurrentVersion;
        UpdateButton.Click += (_, _) => { _ = OnUpdateButtonAsync(); };
        controller.Updater.Ready += OnUpdateReady;
        // Null means no check has run yet: either "ready" or no text.
        ShowUpdate(null);
    }

    /// <summary>
    /// Ready may come from a background check, so the redraw is posted to the dispatcher.
    /// </summary>
    private void OnUpdateReady(string version)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!closed) ShowUpdate(null);
        }));
    }

    /// <summary>
    /// A downloaded update always takes over the text and turns the button into "update and
    /// restart"; otherwise the result of the last check is shown, or nothing.
    /// </summary>
    private void ShowUpdate(AppUpdater.Status? checkedStatus)
    {
        string? ready = controller.Updater.ReadyVersion;
        if (ready != null)
        {
            SetUpdateText("新しい版（" + ready + "）の準備ができました");
            UpdateButton.Content = "更新して再起動";
            return;
        }
        UpdateButton.Content = "更新を確認";
        SetUpdateText(checkedStatus switch
        {
            AppUpdater.Status.UpToDate => "最新の版です",
            AppUpdater.Status.NotInstalled => "開発用の版なので、ここからは更新できません",
            AppUpdater.Status.Failed => "確かめられませんでした。インターネットにつながっているか確かめてください",
            _ => "",
        });
    }

    /// <summary>
    /// Collapses the update line when there is nothing to say.
    /// </summary>
    private void SetUpdateText(string text)
    {
        UpdateText.Text = text;
        UpdateText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Applies a ready update, otherwise runs a check with the button disabled until it ends.
    /// </summary>
    private async Task OnUpdateButtonAsync()
    {
        if (controller.Updater.ReadyVersion != null)
        {
            await controller.ApplyUpdateAsync();
            return;
        }
        UpdateButton.IsEnabled = false;
        SetUpdateText("確かめています…");
        try
        {
            var status = await controller.Updater.CheckAsync();
            if (!closed) ShowUpdate(status);
        }
        finally
        {
            if (!closed) UpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Optionally uploads logs, then opens the contact page with the login email, the log receipt
    /// and the app version in the query, and reports how the log upload went. A failed upload still
    /// opens the page; the failure is shown afterwards.
    /// </summary>
    private async void Contact()
    {
        ContactButton.IsEnabled = false;
        string? receipt = null;
        string? logFailure = null;
        try
        {
            if (AttachLogsBox.IsChecked == true)
            {
                ContactStatus.Show(StatusKind.Busy, "動作の記録を送っています…");
                try
                {
                    receipt = await controller.SendLogsAsync();
                }
                catch (ServerException ex)
                {
                    logFailure = ex.Message;
                }
                if (closed) return;
            }
            var query = new List<string>();
            string? email = controller.Settings.LoginEmail;
            if (!string.IsNullOrEmpty(email)) query.Add("email=" + Uri.EscapeDataString(email));
            if (receipt != null) query.Add("receipt=" + Uri.EscapeDataString(receipt));
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // ToString(3) keeps major, minor and build only.
            if (version != null) query.Add("v=" + version.ToString(3));
            // If the page cannot open, OpenPage has already shown the error, so nothing else is
            // reported.
            if (!OpenPage("contact?" + string.Join("&", query), ContactStatus)) return;
            if (logFailure != null)
            {
                ContactStatus.Show(StatusKind.Warning, "動作の記録は送れませんでした（" + logFailure + "）。開いたページで、内容を書いて送ってください。");
                return;
            }
            if (receipt != null)
            {
                ContactStatus.Show(StatusKind.Success, "動作の記録を送りました（受付番号 " + receipt + "）。開いたページで、内容を書いて送ってください。");
                return;
            }
            ContactStatus.Show(StatusKind.None, "開いたページで、内容を書いて送ってください。");
        }
        finally
        {
            if (!closed) ContactButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds the settings to apply from a fresh clone of the draft. Device, voice and key choices
    /// come from the boxes. Fields the window does not edit, and fields the user left as loaded,
    /// are taken from the live settings, so changes synced while the window was open are not
    /// overwritten.
    /// </summary>
    private void Save()
    {
        SaveError.Clear();
        var settings = draft.Clone();
        // Learned vocabulary is copied from the live settings, since practice can add words while
        // the window is open.
        settings.Vocabulary = controller.Settings.Vocabulary.ToList();
        settings.VocabularyAddedAt = new Dictionary<string, DateTimeOffset>(controller.Settings.VocabularyAddedAt);
        settings.MicrophoneName = MicrophoneBox.SelectedValue as string;
        settings.VoiceSensitivity = VoiceSensitivityBox.SelectedValue as int? ?? settings.VoiceSensitivity;
        settings.HoldToTalk = TalkModeBox.SelectedValue as bool? ?? settings.HoldToTalk;
        settings.TalkKey = TalkKeyBox.SelectedValue as string ?? settings.TalkKey;

        var current = controller.Settings;
        string enterPhrase = EnterPhraseBox.Text.Trim();
        // Compared with the draft, not the live value: an untouched box keeps whatever the live
        // settings hold now, and the live timestamp is kept as well.
        settings.EnterPhrase = enterPhrase != draft.EnterPhrase ? enterPhrase : current.EnterPhrase;
        settings.EnterPhraseUpdatedAt = current.EnterPhraseUpdatedAt;
        var snippets = ReadSnippets();
        // Unchanged rows keep the live snippet list; any edit replaces it with the rows as read.
        settings.Snippets = SameSnippets(snippets, ReadableSnippets(draft.Snippets)) ? current.Snippets.ToList() : snippets;
        settings.SnippetsUpdatedAt = current.SnippetsUpdatedAt;
        string job = JobBox.Text.Trim();
        // Example: draft job "A", box cleared gives null; box still "A" keeps the live job, even
        // if it changed meanwhile.
        settings.Job = job != (draft.Job ?? "") ? (job.Length > 0 ? job : null) : current.Job;
        settings.JobUpdatedAt = current.JobUpdatedAt;
        settings.JobWords = current.JobWords.ToDictionary(p => p.Key, p => p.Value.ToList());
        settings.RecentJobs = current.RecentJobs.ToList();
        settings.Style = current.Style;
        settings.DeviceId = current.DeviceId;
        settings.ButtonLeft = controller.Settings.ButtonLeft;
        settings.ButtonTop = controller.Settings.ButtonTop;
        settings.LoginEmail = controller.Settings.LoginEmail;
        settings.LoginTokenProtected = controller.Settings.LoginTokenProtected;

        // A non-null result is an error message; the window stays open so the user can fix it.
        string? error = controller.ApplySettings(settings);
        if (error != null)
        {
            SaveError.Show(StatusKind.Error, error);
            return;
        }
        try
        {
            bool autoStart = AutoStartBox.IsChecked == true;
            // Auto-start is changed only when the box differs from the current state, and only
            // after the settings were applied.
            if (autoStart != AutoStart.IsEnabled) AutoStart.Set(autoStart);
        }
        catch (Exception ex)
        {
            Log.Error("自動起動の設定を変えられませんでした", ex);
            SaveError.Show(StatusKind.Error, "自動起動の設定を変えられませんでした。（" + ex.Message + "）");
            return;
        }
        // Setup problems are reported as a notice after saving instead of blocking the save.
        string? problem = controller.GetSetupProblem();
        if (problem != null) controller.RaiseNotice(problem, NoticeKind.Warning);
        Close();
    }

    /// <summary>撮影用に、見本の定型文を並べる。</summary>
    internal void FillSnippetsForShot()
    {
        // Replaces all rows, including unsaved edits, with two fixed examples.
        SnippetList.Children.Clear();
        snippetRows.Clear();
        AddSnippetRow("じゅうしょ、住所", "〒100-0001 東京都千代田区千代田 1-1");
        AddSnippetRow("しめ", "今後ともよろしくお願いいたします。");
        UpdateSnippetStatus();
    }

    /// <summary>撮影用に、ページと見せ方を名前つきで並べる。</summary>
    internal IEnumerable<(string Key, Action Show)> ShotPages()
    {
        // One entry per tab, selected by index, then staged states drawn straight onto controls
        // without contacting the server.
        string[] names = ["general", "voice", "words", "practice"];
        for (int i = 0; i < names.Length; i++)
        {
            // Copied so each lambda keeps its own index rather than the loop variable's final
            // value.
            int index = i;
            yield return (names[index], () => TabList.SelectedIndex = index);
        }
        yield return ("account-social", () =>
        {
            TabList.SelectedIndex = 0;
            ShowLoginProviders(["google", "microsoft", "line"]);
        });
        yield return ("account-waiting", () =>
        {
            TabList.SelectedIndex = 0;
            ShowLoginProviders(["google"]);
            GoogleLoginButton.Content = "やめる";
            SocialLoginStatus.Show(StatusKind.Busy, "ブラウザでログインしてください");
        });
        yield return ("practice-running", () =>
        {
            TabList.SelectedIndex = Array.IndexOf(Pages, PracticePage);
            PracticeCard.Visibility = Visibility.Visible;
            PracticeButton.Content = "やめる";
            PracticeCountText.Text = "1 / 10\u3000この言葉を言ってください";
            PracticePhraseText.Text = "間違いない";
            PracticeLevelBar.Width = 180;
            PracticeStatus.Show(StatusKind.Success, "レベルアップ！\u3000Lv.6（+3 EXP）");
        });
        yield return ("account-member", () =>
        {
            TabList.SelectedIndex = 0;
            LoginPanel.Visibility = Visibility.Collapsed;
            AccountPanel.Visibility = Visibility.Visible;
            AccountEmailText.Text = "someone@example.com";
            ContractText.Text = "有効";
            UsageLabel.Visibility = UsageText.Visibility = Visibility.Visible;
            UsageText.Text = "1,174.7 / 1,200 ポイント";
        });
        yield return ("account-canceled", () =>
        {
            TabList.SelectedIndex = 0;
            LoginPanel.Visibility = Visibility.Collapsed;
            AccountPanel.Visibility = Visibility.Visible;
            AccountEmailText.Text = "someone@example.com";
            // Goes through ShowContract, so the cancel-date line and the signup button follow the
            // real rules.
            ShowContract(true, "trialing", "スタンダード",
                new DateTimeOffset(2026, 10, 4, 0, 0, 0, TimeSpan.FromHours(9)));
            UsageLabel.Visibility = UsageText.Visibility = Visibility.Visible;
            UsageText.Text = "60.0 / 60 ポイント";   // 1 ポイント = 文字にした音声 1 分
        });
        yield return ("account-new", () =>
        {
            TabList.SelectedIndex = 0;
            LoginPanel.Visibility = Visibility.Collapsed;
            AccountPanel.Visibility = Visibility.Visible;
            AccountEmailText.Text = "someone@gmail.com";
            UsageLabel.Visibility = UsageText.Visibility = Visibility.Collapsed;
            ShowContract(false, "none", "");
        });
    }

    /// <summary>
    /// Ordering matters: the meter is stopped first, then closed is set so pending continuations
    /// stop updating the UI and UpdatePracticeBlock computes false and releases the microphone
    /// hold. Running practice and social login are cancelled, and every controller event subscribed
    /// by this window is removed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        StopMicrophoneTest();
        closed = true;
        practiceRun?.Cancel();
        socialLogin?.Cancel();
        UpdatePracticeBlock();
        controller.AccountChanged -= UpdateAccountView;
        controller.PracticeChanged -= OnPracticeChanged;
        controller.SettingsChanged -= OnSettingsChanged;
        controller.Updater.Ready -= OnUpdateReady;
    }
}
