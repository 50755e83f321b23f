/*
 * Runs the whole voice-typing flow: it drives two capture modes, standby and push-to-talk, and
 * turns each spoken segment into text typed into the foreground window. In standby the microphone
 * stays open. The recorder thread pushes sample arrays into a channel, a background worker feeds
 * them to a StandbyListener, and the listener's events (raised on that worker) hand finished
 * segments back to the UI dispatcher. In push-to-talk, a TalkSession gets the samples directly on
 * the recorder thread and signals an auto-stop. Each segment becomes a LiveDictation that streams
 * to the realtime transcriber using a key from the pool; an empty realtime result with a failure
 * falls back to one batch transcription through the server. The same object also owns login,
 * debounced settings sync with retry on conflict, the microphone watchdog, app updates, practice
 * rounds and the triple-Ctrl emergency stop, which all share the State, standby and talk fields.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows.Threading;
using MicPen.Audio;
using MicPen.Core;
using MicPen.Hotkeys;
using MicPen.Input;
using MicPen.Interop;
using MicPen.Transcription;
using MicPen.UI;
using Microsoft.Win32;

namespace MicPen;

/// <summary>
/// アプリの中核。ホットキー・録音・判定・文字入力・同期・更新までをまとめて状態を進める
/// <para>
/// 待機は自分の声がしたら入力する常駐監視、押して話すは短い発話の入力。どちらもサーバーの文字起こし。
/// </para>
/// </summary>
internal sealed class AppController : IDisposable
{
    /// <summary>本番も練習も使う、リアルタイムの文字起こしのモデル</summary>
    private const string LiveModel = "gpt-live-transcribe";
    /// <summary>
    /// Passed as the delay option in every RealtimeOptions built in this class, alongside
    /// LiveModel, Language and Prompt.
    /// </summary>
    private const string LiveDelay = "low";
    /// <summary>話す言葉の言語</summary>
    private const string Language = "ja";
    /// <summary>文字起こしに添える前置き</summary>
    private const string Prompt = "こんにちは。今日は、よろしくお願いします。";
    /// <summary>聞いた声を自分の声として覚える、登録した声との似ている度合いの境目</summary>
    internal const float LearnScore = 0.65f;
    /// <summary>マイクから音が届かないとみなすまでの時間</summary>
    private const int MicrophoneStallMs = 3000;
    /// <summary>クレジット切れを管理者に知らせるときの鍵</summary>
    private const string OutOfCreditsKey = "openai-credits";
    /// <summary>
    /// Failure messages are compared by exact text in OnDictationFailed, OnLoginNeeded and
    /// IsRefusal, so this wording is also the key that sends a failure into the login flow;
    /// changing it changes that routing.
    /// </summary>
    internal const string LoginRequiredMessage =
        "音声入力を使うには、ログインしてください。設定画面の「アカウント」からログインできます。";
    /// <summary>Bluetooth イヤホンのマイクで待機を始めるときに、1 回だけ伝える案内</summary>
    private const string BluetoothStandbyNotice =
        "Bluetooth イヤホンのマイクで待機します。待機している間は、イヤホンが通話の音質になります。\n" +
        "イヤホンのマイクでは自分の声かどうかの判定が安定しないので、判定はせず、声がしたら入力します。";

    /// <summary>
    /// Bluetooth イヤホンのマイクで聞くときに、声として入力し始める最小の音（ウィンドウの RMS）
    /// </summary>
    internal const float BluetoothMinSpeechRms = 0.0025f;
    /// <summary>
    /// Bluetooth イヤホンのマイクで何も聞き取れなかったとき、これより小さい音なら知らせない目安（ウィンドウの RMS）
    /// </summary>
    internal const float BluetoothQuietNoticeRms = 0.005f;

    /// <summary>練習で、話し始めを待つ最長の時間</summary>
    private const double PracticeWaitSeconds = 4;
    /// <summary>練習で聞く最長の時間</summary>
    private const double PracticeMaxSeconds = 8;
    /// <summary>練習で、話し終わったとみなす黙りの長さ</summary>
    private const int PracticePauseMs = 700;
    /// <summary>練習で、話し始める前から取っておく音の長さ</summary>
    private const int PracticePreRollMs = 500;

    /// <summary>最後に知らせた文字起こしの失敗と、その時刻</summary>
    private (string Text, long Tick) lastDictationFailure;

    /// <summary>
    /// Captured in the constructor, so it is the dispatcher of the thread that built the
    /// controller; every BeginInvoke and InvokeAsync below posts there, and handlers marked as
    /// UI-thread code rely on it.
    /// </summary>
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// One client with a five-minute timeout is shared by the transcriber and the server client, so
    /// batch transcription, sync, login and key requests all use this timeout.
    /// </summary>
    private readonly HttpClient apiHttp = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Admin notifications get their own client with a 15-second timeout, so they never wait as
    /// long as the API calls.
    /// </summary>
    private readonly HttpClient notifyHttp = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly MessageWindow messageWindow = new("MicPen.Messages");
    private readonly ForegroundTracker foreground = new();
    private readonly TextInserter inserter;
    private readonly AudioRecorder recorder = new();
    private readonly VoiceprintStore voiceprints = new();
    private readonly TextFieldProbe textField;
    /// <summary>
    /// Raises the triple-Ctrl and talk-key events from outside the UI thread; every handler wired
    /// in the constructor therefore marshals to the dispatcher before touching state.
    /// </summary>
    private readonly KeyboardWatcher emergencyKeys = new();
    /// <summary>
    /// Ticks once a second into CheckMicrophoneAsync; it is started when standby or push-to-talk
    /// opens the microphone and stopped when either ends.
    /// </summary>
    private readonly DispatcherTimer watchdog;
    /// <summary>
    /// Caches realtime keys fetched from the server with the login token; SaveLogin clears it on
    /// every login change so a key from the previous login is not reused.
    /// </summary>
    private readonly RealtimeKeyPool keys;
    private readonly UsageReporter usage;
    /// <summary>押して話すのキーを押している間 true</summary>
    private bool talkKeyHeld;
    /// <summary>押している間に、キーの組み合わせ（ほかのキー）が使われた印。Ctrl+C や Ctrl+V に使っている人がいる</summary>
    private bool talkKeyCombined;
    /// <summary>同時打鍵とみなす時間（ms）。単独の Ctrl / Ctrl+Shift はこの時間を待ってから押して話すを始める</summary>
    private const int TalkKeyWaitMs = 300;
    /// <summary>Ctrl / Ctrl+Shift で押して話すを始める前に、同時打鍵を確かめるタイマー</summary>
    private readonly DispatcherTimer talkKeyWait;
    /// <summary>ヒントを足してよいかを確かめるときに比べる、ほかの言葉の音声の数</summary>
    private const int HintCheckOthers = 4;
    /// <summary>文字を入れる場所があるかを見るタイマー。マイクボタンの斜線を、入力の直前ではなくフォーカスが移った時点で直す</summary>
    private readonly DispatcherTimer typingWatch;
    /// <summary>文字を入れる場所を調べている最中。調べるのが間隔より長く掛かっても、重ならないように</summary>
    private bool checkingTyping;

    // --- サーバーとの同期（ヒント・定型文・職業・練習の記録） ---

    /// <summary>変えてから同期するまでの待ち時間</summary>
    private static readonly TimeSpan SyncDelay = TimeSpan.FromSeconds(5);
    /// <summary>ほかの PC でした変更を受ける間隔</summary>
    private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Segments shorter than this that produced no text end silently in FinishLiveAsync, with no
    /// batch retry and no notice.
    /// </summary>
    private static readonly TimeSpan MinDuration = TimeSpan.FromSeconds(0.4);
    private static readonly TimeSpan SocialPollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Upper bound on waiting for a browser login; after it, LoginWithProviderAsync turns the
    /// cancellation into a timeout error.
    /// </summary>
    private static readonly TimeSpan SocialLoginTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Cache of the device id; EnsureDeviceId fills it from settings or creates and saves a new
    /// one.
    /// </summary>
    private string? deviceId;
    /// <summary>アプリの更新を確かめて取る周期</summary>
    private readonly DispatcherTimer updateTimer;
    /// <summary>文字を入れる場所がない印（マイクボタンの斜線）</summary>
    private bool typingBlocked;
    /// <summary>ほかの人の声を聞き流している間の印</summary>
    private bool hearingOthers;

    /// <summary>
    /// Given IsStandbyOn, StopStandbyAsync and ResumeStandbyAfterLockAsync, so it can stop standby
    /// on a session lock and restart it afterwards; OnSessionSwitch forwards each switch reason to
    /// it.
    /// </summary>
    private readonly StandbyLockGuard lockGuard;
    /// <summary>緊急停止した印。仕上げ中の入力も入れない</summary>
    private bool halted;

    // --- 状態（UI スレッド）---
    private StandbySession? standby;

    // --- 押して話す入力の録音（UI スレッド）---
    private TalkSession? talk;
    /// <summary>
    /// One-shot debounce: RequestSync restarts it, and its tick stops it before running SyncAsync.
    /// </summary>
    private readonly DispatcherTimer syncSoon;
    private readonly DispatcherTimer syncEvery;
    /// <summary>モデルをダウンロードして始める途中（重ねて始めないため）</summary>
    private bool starting;

    /// <summary>
    /// True while SyncAsync is running; a second call during that time only sets syncAgain, and the
    /// finally block turns that into a fresh RequestSync.
    /// </summary>
    private bool syncing;
    /// <summary>同期の途中で、もう一度同期するよう頼まれたか</summary>
    private bool syncAgain;
    /// <summary>ほかの PC の設定を取り込んでいる間（取り込んだことで更新時刻を付けたり、同期し直したりしないように）</summary>
    private bool applyingSync;
    /// <summary>
    /// Set once per process, so the Bluetooth notice is shown the first time standby starts on a
    /// Bluetooth microphone and not on later restarts.
    /// </summary>
    private bool bluetoothStandbyNoticed;
    /// <summary>
    /// Counts watchdog ticks while a fallback microphone is in use; only every fifth tick scans the
    /// device list.
    /// </summary>
    private int fallbackWatchTicks;
    /// <summary>
    /// Set while OnMicrophoneLostAsync is awaiting, so watchdog ticks and recorder failures that
    /// arrive meanwhile do not start a second reopen.
    /// </summary>
    private bool reopening;
    private bool microphoneLost;
    /// <summary>
    /// Volatile because it is written from transcription continuations and read on the UI thread;
    /// OnDictationFailed and IsRefusal compare messages against it to detect a used-up quota.
    /// </summary>
    private volatile string? quotaMessage;
    private bool practicing;
    /// <summary>
    /// Created lazily by LearnVoiceFromPractice and reused across practice rounds; Dispose closes
    /// both models while holding practiceVoiceGate.
    /// </summary>
    private (VoiceActivity Activity, SpeakerVerifier Verifier)? practiceVoice;
    private bool disposed;
    private bool fetchingJobWords;
    private bool checkingMisheard;
    /// <summary>止めたあと、文字起こしを仕上げている入力</summary>
    private readonly List<LiveDictation> finishing = [];

    /// <summary>
    /// No timeout, so large model downloads are not cut off; it is also handed to other screens
    /// through this property.
    /// </summary>
    public HttpClient DownloadHttp { get; } = new() { Timeout = Timeout.InfiniteTimeSpan };
    public PracticeBook Practice { get; } = new();

    /// <summary>
    /// Lets only one practice voice-learning run use the shared models at a time, and lets Dispose
    /// wait for a run in progress before closing them.
    /// </summary>
    private readonly SemaphoreSlim practiceVoiceGate = new(1, 1);

    /// <summary>
    /// Words, clips and hit flags from the current practice round; PracticeOnceAsync draws earlier
    /// hits from it as comparison audio for hint checks.
    /// </summary>
    private readonly List<(string Word, AudioClip Clip, bool Hit)> practiceRound = [];

    /// <summary>
    /// Serialises TryAdoptHintAsync, so two hint checks never run at once or add the same word
    /// twice.
    /// </summary>
    private readonly SemaphoreSlim hintCheckGate = new(1, 1);

    /// <summary>
    /// Builds the collaborators, wires hardware and system events to UI-thread handlers and creates
    /// the timers without starting them; Start starts the update and sync timers, and the watchdog
    /// and typing timers follow the capture state.
    /// </summary>
    public AppController(AppSettings settings)
    {
        dispatcher = Dispatcher.CurrentDispatcher;
        Settings = settings;
        inserter = new TextInserter(foreground, messageWindow.Handle);
        textField = new TextFieldProbe(foreground);
        OpenAi = new OpenAiTranscriber(apiHttp);
        Server = new MicPenServer(apiHttp, () => Settings.ServerUrl);
        AdminNotifier = new AdminNotifier(notifyHttp, () => Settings.AdminNotifyUrl);
        AdminReporter = new AdminReporter(AdminNotifier, Server, () => LoginToken);
        // The factory throws directly instead of returning a faulted task when there is no login
        // token, so a pool request made while logged out fails at once with the expired-login
        // message.
        keys = new RealtimeKeyPool(ct => LoginToken is { } token
            ? Server.CreateRealtimeKeyAsync(token, ct)
            : throw new ServerException(ServerErrorKind.Unauthorized,
                "ログインが切れました。設定画面から、もう一度ログインしてください。"));
        usage = new UsageReporter(Server, () => LoginToken);

        lockGuard = new StandbyLockGuard(
            () => IsStandbyOn,
            StopStandbyAsync,
            ResumeStandbyAfterLockAsync);

        // SystemEvents.SessionSwitch is a static event that keeps this object reachable, which is
        // why Dispose unsubscribes it first.
        SystemEvents.SessionSwitch += OnSessionSwitch;
        // Each keyboard event is posted to the dispatcher, because the handlers read and write
        // talk, standby and the timers, which belong to the UI thread.
        emergencyKeys.TripleCtrl += () => dispatcher.BeginInvoke(EmergencyStopAsync);
        emergencyKeys.TalkKeyDown += () => dispatcher.BeginInvoke(OnTalkKeyDown);
        emergencyKeys.TalkKeyUp += () => dispatcher.BeginInvoke(OnTalkKeyUp);
        emergencyKeys.TalkKeyCombined += () => dispatcher.BeginInvoke(OnTalkKeyCombined);
        // Holds a modifier talk key for 300 ms before opening the microphone; OnTalkKeyCombined
        // and OnTalkKeyUp stop it, so Ctrl+C style shortcuts never start a recording.
        talkKeyWait = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(TalkKeyWaitMs) };
        talkKeyWait.Tick += (_, _) =>
        {
            // 単独の Ctrl / Ctrl+Shift が同時打鍵でなかったときに、マイクを開く
            talkKeyWait.Stop();
            // All three are checked again at the tick because the key may have been released or
            // combined, or the mode changed, during the 300 ms wait.
            if (talkKeyHeld && !talkKeyCombined && Settings.HoldToTalk)
            {
                StartTalk(held: true);
            }
        };

        emergencyKeys.TalkKey = Settings.TalkKeyCode;

        // A blank ServerUrl falls back to the default host; trailing slashes are trimmed before
        // "/releases" is appended, so a URL ending in "/" does not produce "//releases".
        Updater = new AppUpdater(() => (string.IsNullOrWhiteSpace(Settings.ServerUrl)
            ? "https://micpen.example"
            : Settings.ServerUrl.Trim()).TrimEnd('/') + "/releases");
        Updater.Ready += version => dispatcher.BeginInvoke(() =>
            RaiseNotice($"新しい版（{version}）の準備ができました。次に MicPen を起動したときに更新されます。\nすぐ更新するときは、メニューの「新しい版に更新」を押してください。", NoticeKind.Info));

        updateTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMinutes(1) };
        updateTimer.Tick += (_, _) =>
        {
            // The first check runs one minute after Start; after that the interval becomes six
            // hours.
            updateTimer.Interval = TimeSpan.FromHours(6);
            Updater.CheckAsync();
        };

        syncSoon = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = SyncDelay };
        syncSoon.Tick += (_, _) =>
        {
            syncSoon.Stop();
            _ = SyncAsync();
        };
        // Every 15 minutes it schedules a sync, which picks up changes made on other PCs, and
        // retries the misheard-word check.
        syncEvery = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = SyncInterval };
        syncEvery.Tick += (_, _) =>
        {
            RequestSync();
            _ = CheckMisheardAsync();
        };

        watchdog = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        watchdog.Tick += (_, _) => _ = CheckMicrophoneAsync();

        typingWatch = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        typingWatch.Tick += (_, _) => _ = RefreshTypingAsync();

        // Focus changes refresh the slash at once, instead of waiting for the next one-second
        // typingWatch tick.
        foreground.Changed += () => dispatcher.BeginInvoke(() => _ = RefreshTypingAsync());

        recorder.LevelChanged += rms => dispatcher.BeginInvoke(() => LevelChanged?.Invoke(rms));
        // Runs on the recorder thread. Standby takes precedence over talk, and both fields are
        // read with Volatile.Read because they are assigned on the UI thread.
        recorder.SamplesAvailable += samples =>
        {
            // 録音スレッドからは、サンプルを渡すだけ
            if (Volatile.Read(ref standby) is { } s)
            {
                // The span is only valid during this callback, so it is copied into an array for
                // the channel. On an unbounded channel TryWrite fails only after the writer is
                // completed, so samples that arrive after standby stops are dropped.
                s.Audio.Writer.TryWrite(samples.ToArray());
            }
            else if (Volatile.Read(ref talk) is { } t)
            {
                // Process feeds the dictation and returns true when the auto-stop detector fires.
                // If it fires again before the posted stop runs, the CompareExchange in
                // FinishTalkAsync lets only the first stop through.
                if (t.Process(samples))
                {
                    dispatcher.BeginInvoke(() => OnTalkAutoStop(t));
                }
            }
        };
        recorder.Failed += error => dispatcher.BeginInvoke(() => OnMicrophoneLostAsync("マイクからの音が途切れました"));
    }

    /// <summary>
    /// Replaced as a whole object by ApplySettings after a successful save; code that needs a
    /// change works on a Clone and passes it back through ApplySettings or UpdateSettings.
    /// </summary>
    public AppSettings Settings { get; private set; }

    /// <summary>
    /// Changed only through SetState, which also refreshes the typing watch and raises
    /// StateChanged.
    /// </summary>
    public AppState State { get; private set; } = AppState.Idle;

    public OpenAiTranscriber OpenAi { get; }

    public MicPenServer Server { get; }

    public AppUpdater Updater { get; }
    public AdminNotifier AdminNotifier { get; }

    public AdminReporter AdminReporter { get; }

    /// <summary>
    /// Computed from the protected token in Settings on every read, so clearing LoginTokenProtected
    /// through SaveLogin logs out immediately everywhere.
    /// </summary>
    private string? LoginToken => Secret.Unprotect(Settings.LoginTokenProtected);

    public bool IsLoggedIn => LoginToken is not null;

    public bool IsLoginExpired => loginExpired;
    public VoiceprintStore Voiceprints => voiceprints;

    /// <summary>
    /// Loads the voiceprint from the store on every read and checks it against the current speaker
    /// model.
    /// </summary>
    public bool HasCurrentVoiceprint =>
        voiceprints.Load() is { } voiceprint && StandbyModels.IsCurrent(voiceprint);
    /// <summary>
    /// Set by OnServerUnauthorized and cleared by CompleteLogin and LogoutAsync; it chooses between
    /// the "expired" and "login required" wording.
    /// </summary>
    private bool loginExpired;

    /// <summary>音声入力が止まっている理由（止まっているとき、メニューから理由を開く導線を出す）</summary>
    public string? ServerBlockLabel { get; private set; }

    /// <summary>使い始める前に片づけることがあれば、メニューと案内に出す文言</summary>
    public (string Menu, string Hotspot)? SetupTrouble
    {
        get
        {
            // Setup trouble is only reported while idle. The checks below run in priority order:
            // login, then a server block, then a missing or outdated voiceprint, which Bluetooth
            // microphones skip because they do no speaker check.
            if (State != AppState.Idle)
            {
                return null;
            }

            if (!IsLoggedIn)
            {
                return loginExpired
                    ? ("ログインが切れています", "ログインが切れています。クリックすると設定画面が開きます")
                    : ("ログインが必要です", "ログインが必要です。クリックすると設定画面が開きます");
            }

            if (ServerBlockLabel is { } block)
            {
                return (block, block + "。会員ページでご確認ください");
            }

            if (!UsesBluetoothMicrophone && !HasCurrentVoiceprint)
            {
                return ("自分の声の登録が必要です", "自分の声の登録が必要です。クリックすると登録画面が開きます");
            }

            return null;
        }
    }

    /// <summary>使い始める前の状態が変わったとき</summary>
    public event Action? SetupStateChanged;

    private void SetServerBlock(string? label)
    {
        // Repeating the same label does nothing, so repeated failures do not flood
        // SetupStateChanged.
        if (ServerBlockLabel == label)
        {
            return;
        }
        ServerBlockLabel = label;
        // The label changes immediately, but the event is posted because SetServerBlock is also
        // called from TakeRealtimeKeyAsync, which can run on a transcription thread.
        dispatcher.BeginInvoke(() => SetupStateChanged?.Invoke());
    }

    public void RaiseSetupStateChanged()
    {
        SetupStateChanged?.Invoke();
    }

    public bool IsStandbyOn => standby is not null;

    /// <summary>押して話すの入力中か</summary>
    public bool IsTalking => talk is not null;

    /// <summary>Bluetooth ハンズフリー（通話品質）のマイクを使っているか</summary>
    public bool UsesBluetoothMicrophone => MicrophoneInfo.IsBluetoothHandsFree(Settings.MicrophoneName);

    /// <summary>文字を入れる場所がない印（マイクボタンに斜線）</summary>
    public bool IsTypingBlocked => typingBlocked;

    /// <summary>設定で「マイクを試す」をしている数（試している間は文字を入れない）</summary>
    private int microphoneTests;
    /// <summary>
    /// Read with Volatile because SetMicrophoneTest changes the count with Interlocked from the
    /// settings screen and the practice paths, while the listener reads it on the standby worker.
    /// </summary>
    public bool IsMicrophoneTesting => Volatile.Read(ref microphoneTests) > 0;

    public bool IsHearingOthers => hearingOthers;

    /// <summary>最後に知らせた、設定のマイクが見つからないお知らせ</summary>
    private string? microphoneFallbackNotice;

    // --- 外へ通知（すべて UI スレッドで発火する）---

    public event Action? StateChanged;

    public event Action? TypingBlockedChanged;

    public event Action? HearingOthersChanged;

    public event Action<float>? LevelChanged;

    public event Action<string, NoticeKind>? Notice;

    public event Action? SettingsChanged;
    public event Action? VoiceEnrollmentRequested;

    public event Action? LoginRequested;

    public event Action? AccountChanged;

    public event Action? PracticeChanged;

    public void Start()
    {
        // Startup order: the timers start first, RemoveUncheckedHints runs once before the first
        // sync so the pruned vocabulary is what gets uploaded, and job words and the typing watch
        // follow.
        updateTimer.Start();
        syncEvery.Start();
        Practice.CurrentJob = Settings.CurrentJob;
        RemoveUncheckedHints();
        RequestSync();
        RefreshJobWordsAsync();
        UpdateTypingWatch();
    }

    /// <summary>文字を入れる場所を見続けるのは、待機で聞いている間だけ</summary>
    internal static bool WatchesTyping(AppState state) => state == AppState.Listening;
    private void UpdateTypingWatch()
    {
        // The typing check runs only while standby is Listening and no practice is active. Turning
        // it off also clears the slash, so a stale slash never stays on the button.
        var wanted = WatchesTyping(State) && !practicing;
        if (wanted == typingWatch.IsEnabled)
        {
            return;
        }

        if (wanted)
        {
            typingWatch.Start();
            // Refreshes once right away, so the slash is correct without waiting a full second for
            // the first tick.
            _ = RefreshTypingAsync();
        }
        else
        {
            typingWatch.Stop();
            SetTypingBlocked(false);
        }
    }

    /// <summary>使っている場所に文字を入れられるかを裏で調べ、マイクボタンの斜線を決める（結果は UI スレッドで反映する）</summary>
    private async Task RefreshTypingAsync()
    {
        // A probe can take longer than the one-second interval, and focus events also call in, so
        // overlapping calls return at once instead of running two probes.
        if (checkingTyping)
        {
            return;
        }

        // 裏で調べる前と後に、見るのをやめていないかを確かめる
        if (!typingWatch.IsEnabled)
        {
            SetTypingBlocked(false);
            return;
        }

        checkingTyping = true;
        // The state is recorded before the probe; if the state changed or the watch stopped while
        // the probe ran on the thread pool, its result is dropped rather than applied to a
        // different phase.
        var startState = State;
        try
        {
            // The text-field probe runs on the thread pool; everything after the await resumes on
            // the UI thread, where typingBlocked and the event belong.
            var check = await Task.Run(() => textField.Check(false));
            if (State != startState || !typingWatch.IsEnabled)
            {
                return;
            }

            var blocked = !check.CanType;
            if (typingBlocked != blocked)
            {
                // Logs only actual transitions; SetTypingBlocked itself ignores a value that is
                // already set.
                Log.Info(blocked
                    ? $"文字を入れる場所がないので、マイクボタンに斜線を引きます（{check.Text}）"
                    : $"文字を入れられるようになったので、マイクボタンの斜線を消します（{check.Text}）");
            }

            SetTypingBlocked(blocked);
        }
        catch (Exception e)
        {
            Log.Warn("文字を入れられるかを調べられませんでした", e);
            // A failed probe clears the slash, so an error never leaves the button marked as
            // blocked.
            SetTypingBlocked(false);
        }
        finally
        {
            checkingTyping = false;
        }
    }

    private void SetTypingBlocked(bool blocked)
    {
        if (typingBlocked == blocked)
        {
            return;
        }
        typingBlocked = blocked;
        TypingBlockedChanged?.Invoke();
    }

    // ================================================================
    //  ホットキー
    // ================================================================

    public void Toggle()
    {
        // In hold-to-talk mode, with nothing running, the toggle hotkey only shows the hint; if
        // standby or talk is running, it still stops them below.
        if (Settings.HoldToTalk && standby is null && talk is null)
        {
            RaiseNotice(HoldToTalkNotice, NoticeKind.Info);
            return;
        }

        if (standby is not null)
        {
            _ = StopStandbyAsync();
            return;
        }

        if (talk is not null)
        {
            StopTalk();
            return;
        }

        // Ignored while a segment is transcribing or a model download is starting, so a press
        // cannot start standby on top of either.
        if (State != AppState.Idle || starting)
        {
            return;
        }

        StartStandby();
    }

    // ================================================================
    //  スタンバイ
    // ================================================================

    /// <summary>
    /// 待機を始める。ログインや声の登録が済んでいないときは始めずに案内する。
    /// 声の判定のモデルがないときは、ダウンロードしてから始める
    /// </summary>
    public async void StartStandby()
    {
        // This is async void, so callers cannot await it; the starting flag and the State check
        // are what stop a second call while a download is in progress.
        if (State != AppState.Idle || standby is not null || starting)
        {
            return;
        }

        if (Settings.HoldToTalk)
        {
            RaiseNotice(HoldToTalkNotice, NoticeKind.Info);
            return;
        }

        // A new start clears the emergency-stop mark, so only dictations from before the stop are
        // cancelled.
        halted = false;

        if (GetSetupProblem() is { } setupProblem)
        {
            RaiseNotice(setupProblem, NoticeKind.Warning);
            // LoginRequested is raised so the UI can open the account screen alongside the
            // warning.
            LoginRequested?.Invoke();
            return;
        }

        // Read once, so the model choice, the speaker check and the session's Bluetooth flag all
        // agree even if the microphone setting changes during the download.
        var bluetooth = UsesBluetoothMicrophone;

        // 声の判定のモデルがないときはダウンロードしてから始める
        if (bluetooth
            ? !StandbyModels.Voice.IsDownloaded
            : !StandbyModels.AllDownloaded)
        {
            // Setting starting stops Toggle, StartStandby and StartTalk from starting again while
            // the await below downloads.
            starting = true;
            try
            {
                if (!await (bluetooth ? DownloadVoiceModelAsync() : DownloadStandbyModelsAsync()))
                {
                    return;
                }
            }
            finally
            {
                starting = false;
            }

            // ダウンロードのあいだに止められていたら、聞き始めない
            if (State != AppState.Idle || standby is not null)
            {
                return;
            }
        }

        // Bluetooth イヤホンのマイクで聞くときは、自分の声の判定を使わない（イヤホンのマイクは通話品質で、判定が安定しないため）
        var voiceprint = bluetooth ? null : voiceprints.Load();
        // Without a voiceprint, standby does not start; the enrollment screen is requested
        // instead.
        if (!bluetooth && voiceprint is null)
        {
            Log.Info("自分の声が登録されていないので、待機を始めずに登録画面を開きます");
            RaiseNotice("待機を使う前に、自分の声を登録してください。登録が終わると待機を始めます。", NoticeKind.Info);
            VoiceEnrollmentRequested?.Invoke();
            return;
        }

        // 前の声の判定のモデルで作った登録は、今のモデルの特徴と同じ意味にならないので使わない
        if (voiceprint is not null && !StandbyModels.IsCurrent(voiceprint))
        {
            Log.Info($"登録した声が前の声の判定のモデルで作られているので、登録し直してもらいます（{voiceprint.Model} → {StandbyModels.Speaker.Key}）");
            RaiseNotice("声の判定のしくみが新しくなりました。お手数ですが、自分の声をもう一度登録してください。登録が終わると待機を始めます。", NoticeKind.Info);
            VoiceEnrollmentRequested?.Invoke();
            return;
        }

        // The threshold is copied into the session, so the listener and the re-verification log
        // messages keep using the same value even if settings change mid-session.
        var threshold = Settings.SpeakerThreshold;
        StandbySession session;
        try
        {
            // Two VoiceActivity instances are built from the same model file: voice feeds the
            // SpeechDetector, and verify is used only inside the scorer to pull speech out of a
            // buffered segment.
            var voice = new VoiceActivity(StandbyModels.Voice.FilePath);
            var verify = new VoiceActivity(StandbyModels.Voice.FilePath);
            SpeakerVerifier? speaker = null;
            VoiceMemory? memory = null;
            // The default scorer, used for Bluetooth sessions, returns Unregistered for every
            // segment, so no speaker embedding is ever computed.
            var scorer = new SpeakerScorer(_ => SpeakerCheck.Unregistered);
            if (voiceprint is not null)
            {
                var verifier = new SpeakerVerifier(StandbyModels.Speaker.FilePath);
                var remembered = new VoiceMemory(voiceprints, voiceprint);
                speaker = verifier;
                memory = remembered;
                scorer = speech =>
                {
                    // ExtractSpeech returns null when the segment has too little speech, and the
                    // scorer reports TooShort; otherwise the embedding is scored against the
                    // remembered voices and returned with the score so Learn can use it later.
                    var utterance = SpeakerVerifier.ExtractSpeech(speech, verify, out var ratio);
                    if (utterance is null)
                    {
                        return SpeakerCheck.TooShort;
                    }

                    var embedding = verifier.EmbedSpeech(utterance);
                    return SpeakerCheck.Of(remembered.Score(embedding), embedding);
                };
            }

            // The channel is unbounded with a single reader, so the recorder thread never blocks
            // on TryWrite and only the worker below reads.
            session = new StandbySession
            {
                Listener = new StandbyListener(new SpeechDetector(voice.Process), scorer, threshold),
                Voice = voice,
                Verify = verify,
                Speaker = speaker,
                Memory = memory,
                Bluetooth = bluetooth,
                Threshold = threshold,
                Audio = Channel.CreateUnbounded<short[]>(new UnboundedChannelOptions { SingleReader = true }),
            };
        }
        catch (Exception e)
        {
            Log.Error("待機の準備ができませんでした", e);
            RaiseNotice($"待機の準備ができませんでした。\n（{e.Message}）", NoticeKind.Error);
            return;
        }

        // Events are wired before the worker starts and before the recorder opens, so no listener
        // event can fire without a handler.
        Wire(session);

        // The loop ends when the channel writer is completed, by StopStandbyAsync, by a failed
        // start or by Dispose; awaiting Worker therefore waits for the last buffer to be
        // processed.
        session.Worker = Task.Run(async () =>
        {
            await foreach (var buffer in session.Audio.Reader.ReadAllAsync())
            {
                try
                {
                    if (buffer.Length == 0)
                    {
                        // 空のバッファは、マイクが途切れたときの区切り
                        EndSegment(session);
                        continue;
                    }

                    // Each buffer goes through the listener, whose events then run on this worker
                    // thread.
                    session.Listener.Process(buffer);
                }
                catch (Exception e)
                {
                    // Errors are logged per buffer, so one failing buffer does not end the loop
                    // and standby keeps listening.
                    Log.Error("待機中の判定でエラーが出ました", e);
                }
            }
        });

        // The session is published before the recorder starts, so the first SamplesAvailable
        // callback already routes audio into this channel.
        standby = session;
        microphoneLost = false;
        try
        {
            recorder.Start(Settings.MicrophoneName, false);
        }
        catch (Exception e)
        {
            // Rolls back in order: unpublish, complete the channel, wait for the worker to drain,
            // then dispose the models the worker was using.
            standby = null;
            session.Audio.Writer.TryComplete();
            await session.Worker;
            DisposeSession(session);
            Log.Error("待機のために録音を始められませんでした", e);
            RaiseNotice("マイクを使えませんでした。マイクがつながっているか、Windows の設定（プライバシー → マイク）で使用が許可されているか確認してください。", NoticeKind.Error);
            return;
        }

        var microphone = recorder.DeviceName ?? "名前はわかりません";
        var memoryInUse = session.Memory;
        Log.Info(memoryInUse is not null
            ? $"待機を開始（マイク「{microphone}」、自分の声の判定: 境目 {threshold:0.00}、覚えた声 {memoryInUse.LearnedCount} 件）"
            : $"待機を開始（マイク「{microphone}」。Bluetooth イヤホンのマイクなので、自分の声の判定はせず、声がしたら入力します）");

        if (bluetooth && !bluetoothStandbyNoticed)
        {
            // 最初の 1 回だけ伝える（待機を始めなおすたびに出さない）
            bluetoothStandbyNoticed = true;
            RaiseNotice(BluetoothStandbyNotice, NoticeKind.Info);
        }

        NoticeMicrophoneFallback();
        // Asks the pool to fetch a realtime key in advance when logged in, so the first segment
        // does not wait for one.
        PrepareRealtimeKey();
        watchdog.Start();

        // Listening also turns on the typing watch through SetState.
        SetState(AppState.Listening);
    }

    /// <summary>
    /// 設定で選んだマイクが見当たらず、ほかのマイクで聞いているとき、その旨を知らせる。
    /// 前と同じ知らせは繰り返さない。知らせたら true
    /// </summary>
    private bool NoticeMicrophoneFallback()
    {
        // Returns true only when a notice was actually shown; CheckMicrophoneAsync relies on this
        // to avoid also showing its generic "microphone reconnected" notice.
        if (recorder.MissingMicrophone is not { } missing)
        {
            microphoneFallbackNotice = null;
            return false;
        }

        var text = MicrophoneFallbackMessage(missing, recorder.DeviceName);
        // The same text is not shown twice in a row; when the configured microphone is found
        // again, the stored text is reset to null, so a later fallback is announced again.
        if (text == microphoneFallbackNotice)
        {
            Log.Info("設定のマイクが見つからないお知らせは、前と同じなので省きます");
            return false;
        }

        microphoneFallbackNotice = text;
        RaiseNotice(text, NoticeKind.Warning);
        return true;
    }

    /// <summary>
    /// Both names are trimmed. When the device in use has no name, the quoted-name part is left out
    /// and the sentence just says the PC default microphone.
    /// </summary>
    internal static string MicrophoneFallbackMessage(string missing, string? used) =>
        $"設定のマイク「{missing.Trim()}」が見つからないので、PC の既定のマイク{(string.IsNullOrWhiteSpace(used) ? "" : $"「{used.Trim()}」")}で聞いています。";

    private void Wire(StandbySession session)
    {
        // These handlers run on the standby worker thread, so UI work inside them is posted or
        // invoked on the dispatcher.
        var listener = session.Listener;

        // Invoke blocks the worker until the UI thread has built the dictation, so Pending is set
        // before the listener moves on; the connection then opens while the speaker check is still
        // running.
        listener.SpeechStarted += () =>
            // 判定を待つあいだに、サーバーへのつなぎを用意しておく
            session.Pending = dispatcher.Invoke(CreateDictation);

        // Accepted receives every buffer held since speech began plus the speaker check. Each
        // early return below discards the prepared dictation and tells the listener to ignore the
        // rest of this voice.
        listener.Accepted += (buffers, check) =>
        {
            // 設定画面でマイクを試している間は入力しない
            if (IsMicrophoneTesting)
            {
                Log.Info($"設定画面でマイクを試している間なので、この区切りは入力しません（{check.Text}）");
                DiscardPending(session);
                listener.Ignore();
                return;
            }

            // CanTypeNow probes the focused control and may post a notice; without a text field,
            // the segment is dropped even though the voice matched.
            if (!CanTypeNow($"自分の声（{check.Text}）でしたが、この区切りは入力しません"))
            {
                DiscardPending(session);
                listener.Ignore();
                return;
            }

            if (session.Bluetooth)
            {
                // Bluetooth イヤホンのマイクは自分の声かを判定しないので、小さすぎる音は入力しない
                var loudest = new AudioClip(buffers.SelectMany(b => b).ToArray()).MaxWindowRms();
                // The loudest window RMS across all buffered samples is compared with 0.0025; for
                // example, a segment peaking at 0.0018 is dropped as noise.
                if (loudest < BluetoothMinSpeechRms)
                {
                    Log.Info($"Bluetooth イヤホンのマイクで音がしましたが、声にしては小さすぎるので入力しません（最大 RMS {loudest:0.0000}）");
                    DiscardPending(session);
                    listener.Ignore();
                    return;
                }
            }

            // Sample counts are divided by 16,000 per second, so 24,000 buffered samples log as
            // 1.5 seconds.
            var seconds = buffers.Sum(b => b.Length) / 16000d;
            Log.Info(session.Bluetooth
                ? $"声がしたので入力を始めます（Bluetooth イヤホンのマイクなので、自分の声の判定はしません。ためた音 {seconds:0.0} 秒）"
                : $"自分の声だったので入力を始めます（{check.Text}、ためた音 {seconds:0.0} 秒）");

            // 入力し終えたら、この声を自分の声として覚えるかを決める
            session.Voiced = new SegmentVoice(check.Embedding, check.Embedding is { } e ? session.Memory?.ScoreEnrolled(e) ?? 0f : 0f);
            // The embedding and its score against the enrolled voice, set just above, wait for
            // Learn after the text is typed; Bluetooth sessions have no Memory, so the score is 0.
            // Segment keeps a copy of the buffered audio for the batch fallback and the final
            // clip.
            session.Segment = [.. buffers];
            // If no dictation was prepared (for example, one was discarded earlier), one is
            // created now, again blocking the worker on the UI thread.
            session.Dictation = session.Pending ?? dispatcher.Invoke(CreateDictation);
            session.Pending = null;
            // 判定のあいだにためた音を先に送る
            if (session.Dictation is { } dictation)
            {
                // The audio held during the speaker check is sent first, so the transcript starts
                // at the beginning of the utterance rather than at the moment of acceptance.
                foreach (var buffer in buffers)
                {
                    dictation.AppendAudio(buffer);
                }
            }

            // Volatile flag read on the UI thread by FinishSegmentAsync and StopStandbyAsync to
            // tell whether a segment is still being typed.
            session.SegmentActive = true;
            var accepted = session.Dictation;
            // The state change and the failure subscription are posted together. A failure that
            // already happened before the subscription is handled at once, so an early failure is
            // not lost.
            dispatcher.BeginInvoke(() =>
            {
                // The Recording state is set only if this session is still the running one; a
                // stopped session must not change the state.
                if (standby == session)
                {
                    SetState(AppState.Recording);
                }
                if (accepted is not null)
                {
                    if (accepted.Failure is { } failure)
                    {
                        OnDictationFailed(failure);
                    }
                    else
                    {
                        accepted.Failed += OnDictationFailed;
                    }
                }
            });
        };

        // After acceptance, every later buffer goes to both the kept segment and the live
        // dictation; both are null between segments, so nothing is stored then.
        listener.Audio += buffer =>
        {
            session.Segment?.Add(buffer);
            session.Dictation?.AppendAudio(buffer);
        };

        // The segment's values are taken and the session fields cleared on the worker, so a new
        // segment can begin at once while this one is finished on the UI thread.
        listener.Ended += () =>
        {
            var dictation = session.Dictation;
            var segment = session.Segment ?? [];
            var voiced = session.Voiced;
            session.Dictation = null;
            session.Segment = null;
            session.Voiced = null;
            session.SegmentActive = false;
            dispatcher.BeginInvoke(() => _ = FinishSegmentAsync(session, dictation, segment, voiced));
        };

        listener.Deferred += check => Log.Info($"境目のすぐ下だったので、もう少し聞いてから判定します（{check.Text}）");
        listener.Reverified += check => Log.Info(
            check.Score < session.Threshold
                ? $"入力中に確かめ直したら、境目を下回りました（{check.Text}）。続けて下回ったら、ここで区切ります"
                : $"入力中に確かめ直しました（{check.Text}）");
        listener.VoiceChanged += checks => Log.Info($"入力中の声が自分の声ではなくなったので、ここで区切ります（似ている度合い {string.Join(", ", checks.Select(c => $"{c.Score:0.00}"))}）");
        // MaxActiveMs is divided by 60,000 in integer arithmetic, so the logged length is in whole
        // minutes, rounded down.
        listener.LimitReached += () => Log.Info($"黙らずに {session.Listener.MaxActiveMs / 60000} 分続いたので、いったん区切ります（続きは、自分の声かを判定し直してから入力します）");
        listener.Rejected += check =>
        {
            // The phase decides which log line is written: Ignoring means the listener will let
            // the rest of that voice pass; otherwise it waits for the next voice.
            Log.Info(
                listener.Phase == StandbyPhase.Ignoring
                    ? $"自分の声ではなかったので入力しません（{check.Text}）。その声が終わるまで聞き流します"
                    : $"自分の声ではなかったので入力しません（{check.Text}）。短い声で境目のすぐ下だったので、聞き流さずに次の声を待ちます");
            // A rejection or abandonment throws away the connection prepared at SpeechStarted,
            // which was opened before the check finished.
            DiscardPending(session);
        };
        listener.Abandoned += (reason, speechMs) =>
        {
            Log.Info(DescribeAbandoned(reason, speechMs));
            DiscardPending(session);
        };
        listener.IgnoreStarted += reason =>
        {
            // 文字を入れる場所がないだけのときは、ほかの人の声の印を出さない
            if (reason != IgnoreReason.NotTyping)
            {
                // The "hearing others" mark is raised only for the listener's speaker-check
                // reasons, not when it is ignoring only because there was nowhere to type.
                dispatcher.BeginInvoke(() => SetHearingOthers(session, true));
            }
        };
        listener.IgnoreEnded += summary =>
        {
            Log.Info(DescribeIgnoreEnded(summary));
            dispatcher.BeginInvoke(() => SetHearingOthers(session, false));
        };
    }

    /// <summary>判定せずに捨てた区切りを、原因と聞いた長さからログの文にする</summary>
    internal static string DescribeAbandoned(AbandonReason reason, int speechMs)
    {
        // For example, TooShort with 1234 ms logs "声 1.23 秒"; any reason other than TooShort and
        // Unclear is reported as standby ending before the check.
        var heard = $"声 {speechMs / 1000d:0.00} 秒";
        return reason switch
        {
            AbandonReason.TooShort => $"声が短すぎたので、判定せずに次の声を待ちます（{heard}。咳や物音など）",
            AbandonReason.Unclear => $"声の部分が短くて判定できなかったので入力しません（{heard}）",
            _ => $"判定する前に待機をやめました（{heard}）"
        };
    }

    /// <summary>聞き流すのをやめたときの様子を、ログの文にする</summary>
    internal static string DescribeIgnoreEnded(IgnoreSummary summary)
    {
        // Chooses one of three endings: the voice turned into the user's own, standby stopped, or
        // silence.
        var ended = summary.Exit == IgnoreExit.OwnVoice
            ? "聞き流している間に自分の声に変わったので、入力を始めます"
            : summary.Exit == IgnoreExit.Stopped
                ? "待機をやめたので、聞き流すのもやめました"
                : "黙ったので、聞き流すのをやめて次の声を待ちます";
        var reason = summary.Reason switch
        {
            IgnoreReason.NotOwnVoice => "話し始めの声が自分の声ではなかった",
            IgnoreReason.VoiceChanged => "入力中に自分の声ではなくなった",
            IgnoreReason.Unclear => "声の部分が短くて判定できなかった",
            _ => "文字を入れる場所がなかった"
        };
        // The best score is added only when one was recorded; with zero re-checks the log says
        // none were made.
        var checks = summary.Checks != 0
            ? $"判定し直し {summary.Checks} 回{(summary.BestScore is { } best ? $"・いちばん高くて {best:0.00}" : "")}"
            : "判定し直しなし";
        return $"{ended}（聞き流した長さ {summary.Ms / 1000d:0.0} 秒・うち声 {summary.SpeechMs / 1000d:0.0} 秒、{checks}、きっかけ: {reason}）";
    }

    private void SetHearingOthers(StandbySession? session, bool value)
    {
        // A session that is no longer current can only clear the mark, never set it, so a late
        // event from an old session cannot leave the mark on.
        if (session is null || standby != session)
        {
            value = false;
        }

        if (hearingOthers == value)
        {
            return;
        }

        hearingOthers = value;
        HearingOthersChanged?.Invoke();
    }

    /// <summary>1 つの区切りの文字起こしと入力を始める（UI スレッド）</summary>
    private LiveDictation CreateDictation()
    {
        // The restyler is null when no style is chosen or nobody is logged in; that choice decides
        // between batch mode and live mode below.
        var restyle = Restyler();
        var dictation = new LiveDictation(inserter, new VoiceKeyDetector(Settings.VoiceKeys, Settings.Snippets))
        {
            Restyle = restyle,
        };
        // Every dictation reports failures to NotifyAdminIfNeeded, which acts only on the
        // credit-exhausted message.
        dictation.Failed += NotifyAdminIfNeeded;
        // Bluetooth microphones ask for "near_field" handling; other microphones pass null.
        var options = new RealtimeOptions(
            LiveModel,
            Language,
            Prompt,
            Settings.Keywords,
            LiveDelay,
            UsesBluetoothMicrophone ? "near_field" : null);

        // In restyle mode the dictation collects each segment and transcribes it through
        // TranscribeSegmentAsync before rewriting it. Partial text is shown only as a preview, and
        // the realtime key fetcher is still passed in.
        if (restyle is not null)
        {
            // 口調を書き換えるときは、区切りごとにまとめて変換し、途中は下書きとして見せる
            dictation.PreviewChanged += text => SetPreview(dictation, text);
            dictation.StartBatch(TranscribeSegmentAsync, TakeRealtimeKeyAsync, options);
            return dictation;
        }

        if (IsLoggedIn)
        {
            // 一時的に使えないときは、取っておいた鍵を捨てて次は取り直す
            dictation.Failed += message =>
            {
                // Only this exact temporary-unavailable message clears the key pool, so the next
                // dictation fetches a new key instead of reusing one that may be unusable.
                if (message == "音声入力が一時的に使えません。しばらくしてからお試しください。")
                {
                    keys.Clear();
                }
            };
            dictation.Start(TakeRealtimeKeyAsync, options);
        }
        else
        {
            // When logged out, the key fetcher fails at once with the login message; the dictation
            // still starts, and the failure then follows the normal OnDictationFailed path.
            dictation.Start(
                _ => Task.FromException<string>(new TranscriptionException(MissingLoginMessage)),
                options);
        }
        return dictation;
    }

    /// <summary>書き換え前の下書き。空になったら下書きを消す</summary>
    public event Action<string>? PreviewChanged;

    private void SetPreview(LiveDictation dictation, string text)
    {
        // A dictation can clear the preview only if it owns it. An empty update from an older
        // dictation is ignored, so it does not wipe a newer dictation's draft.
        if (text.Length == 0 && previewOwner != dictation)
        {
            return; // 別の入力の下書きを出している
        }
        previewOwner = text.Length > 0 ? dictation : null;
        PreviewChanged?.Invoke(text);
    }

    private LiveDictation? previewOwner;

    /// <summary>区切り 1 つ分の音声を、サーバーの中継でまとめて文字にする</summary>
    private async Task<string> TranscribeSegmentAsync(AudioClip clip, CancellationToken cancellationToken)
    {
        // The token is read once at the start; a logout while the request runs does not change the
        // token this request uses.
        var token = LoginToken;
        if (token is null)
        {
            throw new TranscriptionException(MissingLoginMessage);
        }

        var clock = Stopwatch.StartNew();
        try
        {
            var result = await OpenAi.TranscribeAsync(
                clip,
                Server,
                token,
                new TranscriptionContext(Language, Prompt, Settings.Keywords),
                cancellationToken);
            Log.Info($"区切りを変換: 音声 {clip.Duration.TotalSeconds:0.0} 秒 → {clock.ElapsedMilliseconds} ms、{result.Length} 文字");
            // A successful transcription clears any pending out-of-credits admin report.
            AdminReporter.Resolve(OutOfCreditsKey);
            return result;
        }
        catch (TranscriptionException e) when (e.InnerException is ServerException se)
        {
            // Unauthorized clears the stored login on the UI thread; a quota error stores its
            // message so OnDictationFailed shows it as a warning and sets the "used up" block. The
            // exception is rethrown either way.
            if (se.Kind == ServerErrorKind.Unauthorized)
            {
                dispatcher.BeginInvoke(OnServerUnauthorized);
            }

            if (se.Kind == ServerErrorKind.QuotaExceeded)
            {
                quotaMessage = e.Message;
            }

            throw;
        }
    }

    private void PrepareRealtimeKey()
    {
        // Only prefetches when logged in; otherwise the pool's factory would just throw the
        // expired-login error.
        if (IsLoggedIn)
        {
            keys.Prepare();
        }
    }

    /// <summary>リアルタイムの文字起こしに使う鍵をサーバーから受け取る</summary>
    private async Task<string> TakeRealtimeKeyAsync(CancellationToken cancellationToken)
    {
        try
        {
            var key = (await keys.TakeAsync(cancellationToken)).Value;
            // A successful key fetch clears any contract or quota block label, so the menu stops
            // showing a stale reason.
            SetServerBlock(null);
            return key;
        }
        catch (ServerException e)
        {
            if (e.Kind == ServerErrorKind.Unauthorized)
            {
                dispatcher.BeginInvoke(OnServerUnauthorized);
            }

            if (e.Kind == ServerErrorKind.QuotaExceeded)
            {
                quotaMessage = e.Message;
            }

            // Server errors are rewrapped as TranscriptionException with the server's message,
            // which is the message OnDictationFailed later compares.
            throw new TranscriptionException(e.Message, e);
        }
    }

    private void OnDictationFailed(string message)
    {
        // 同じ失敗を続けて知らせない
        var tick = Environment.TickCount64;
        // Environment.TickCount64 is in milliseconds, so the same message within 30 seconds is
        // only logged; for example, the same error at 10 s and again at 25 s is shown once.
        if (lastDictationFailure.Text == message && tick - lastDictationFailure.Tick < 30_000)
        {
            Log.Info($"同じエラーが続いているので、知らせるのは省きます: {message.Replace("\n", " ")}");
            return;
        }

        lastDictationFailure = (message, tick);
        // A quota message is shown as a warning rather than an error, so it stands apart from real
        // failures.
        RaiseNotice(message, message == quotaMessage ? NoticeKind.Warning : NoticeKind.Error);

        // 契約や使用量で止まっているときは、メニューから理由を開けるようにする
        if (message == "契約が確認できません。会員ページで確認してください。")
        {
            SetServerBlock("契約が確認できません");
        }
        else if (message == quotaMessage)
        {
            SetServerBlock("今月の分を使い切りました");
        }

        // Both login messages lead to OnLoginNeeded, which for the expired case also clears the
        // stored token.
        if (message is "ログインが切れました。設定画面から、もう一度ログインしてください。" or LoginRequiredMessage)
        {
            OnLoginNeeded(message);
        }
    }

    /// <summary>ログインが要るとき: 待機を続けられないならやめ、ログインを促す</summary>
    private void OnLoginNeeded(string message)
    {
        if (message == "ログインが切れました。設定画面から、もう一度ログインしてください。")
        {
            OnServerUnauthorized();
        }

        // Standby stops only when there is still a setup problem after handling the login, so a
        // failure that did not actually log the user out leaves standby running.
        if (standby is not null && GetSetupProblem() is not null)
        {
            Log.Info("ログインが要るので、待機をやめます");
            _ = StopStandbyAsync();
        }

        LoginRequested?.Invoke();
    }

    /// <summary>クレジットが切れて音声入力が止まったときだけ、管理者に知らせる</summary>
    private void NotifyAdminIfNeeded(string message)
    {
        // Reacts only to this one exact message; every other failure is ignored here.
        if (message != "音声入力が一時的に使えません。管理者にお問い合わせください。")
        {
            return;
        }

        // The report uses OutOfCreditsKey, which successful transcriptions clear through Resolve.
        // The detail comes from the transcriber's last out-of-credits message when it has one.
        AdminReporter.ReportAsync(
            OutOfCreditsKey,
            "credit_exhausted",
            OpenAiTranscriber.LastOutOfCreditsDetail ?? "OpenAI のクレジット残高がなくなりました",
            new AdminNotice(
                "MicPen: OpenAI のクレジットが切れました",
                $"{Environment.MachineName}（{Environment.UserName}）で音声入力が止まっています。" +
                $"OpenAI の Billing でクレジットを追加してください。（{DateTime.Now:M/d HH:mm}）",
                5,
                ["rotating_light"],
                "https://platform.openai.com/settings/organization/billing/"));
    }

    // ================================================================
    //  発話の区切り
    // ================================================================

    /// <summary>いまの区切りを終え、用意しておいたつなぎを捨てる</summary>
    private static void EndSegment(StandbySession session)
    {
        // Stopping the listener ends the current segment, and the prepared but unused connection
        // is cancelled and released.
        session.Listener.Stop();
        DiscardPending(session);
    }

    private static void DiscardPending(StandbySession session)
    {
        if (session.Pending is not { } pending)
        {
            return;
        }

        // Pending is cleared before the cancel, so another caller sees no pending dictation;
        // disposal is fire-and-forget because this can run on the worker thread.
        session.Pending = null;
        pending.Cancel();
        _ = pending.DisposeAsync().AsTask();
    }

    /// <summary>
    /// Runs on the UI thread once a segment has ended: it moves to Transcribing, waits for the
    /// text, learns the voice when appropriate, and then returns the state to Recording, Listening
    /// or Idle depending on what happened meanwhile.
    /// </summary>
    private async Task FinishSegmentAsync(StandbySession session, LiveDictation? dictation, List<short[]> segment, SegmentVoice? voiced)
    {
        if (standby == session && State == AppState.Recording)
        {
            SetState(AppState.Transcribing);
        }

        // The whole segment is flattened into one clip, used for the batch fallback and for the
        // duration and loudness in the log.
        var clip = new AudioClip(segment.SelectMany(b => b).ToArray());

        if (dictation is not null)
        {
            // 緊急停止したあとは、入れかけの文字を入れない
            if (halted)
            {
                // After an emergency stop, a segment that ends later is cancelled before it can
                // type anything.
                dictation.Cancel();
            }

            // While finishing, the dictation sits in the finishing list, so EmergencyStopAsync can
            // still cancel it.
            finishing.Add(dictation);
        }

        try
        {
            if (dictation is not null)
            {
                var live = await FinishLiveAsync(dictation, clip);
                // The voice is learned only when the dictation was not cancelled and VoicesToLearn
                // found typed text and a high enough score; Practice is updated on the UI thread.
                if (!dictation.Cancelled && Learn(session, voiced, live))
                {
                    dispatcher.BeginInvoke(Practice.VoiceLearned);
                }
            }
        }
        catch (TranscriptionException e)
        {
            NotifyAdminIfNeeded(e.Message);

            OnDictationFailed(e.Message);
        }
        catch (Exception e)
        {
            Log.Error("待機中の入力でエラーが出ました", e);
            RaiseNotice($"エラーが起きました。\n（{e.Message}）", NoticeKind.Error);
        }
        finally
        {
            if (dictation is not null)
            {
                finishing.Remove(dictation);
                // Usage is reported and the dictation disposed even when finishing threw, so every
                // segment that sent audio is counted.
                ReportUsage(dictation);
                await dictation.DisposeAsync();
            }

            if (standby == session)
            {
                // If another segment started while this one was finishing, the state returns to
                // Recording, otherwise to Listening. When standby was stopped mid-segment, this is
                // where the state finally goes back to Idle.
                SetState(session.SegmentActive ? AppState.Recording : AppState.Listening);
            }
            else if (standby is null && State != AppState.Idle)
            {
                SetState(AppState.Idle);
            }
        }
    }

    /// <summary>区切りの声の特徴と、登録した声との似ている度合い</summary>
    internal sealed record SegmentVoice(float[]? Embedding, float Score);

    /// <summary>文字を入れられた区切りで、登録した声に十分似ていれば、その声を覚える</summary>
    internal static List<(float[] Embedding, string Reason)> VoicesToLearn(SegmentVoice? voiced, LiveResult? result)
    {
        // Returns nothing when the typed text is blank. For example, a score of 0.70 is at least
        // 0.65, so the embedding is learned, while 0.60 is not.
        var voices = new List<(float[], string)>();
        if (voiced is null || result is null || result.InsertedText.Trim().Length == 0)
        {
            return voices;
        }

        if (voiced.Embedding is { } embedding && voiced.Score >= LearnScore)
        {
            voices.Add((embedding, $"今の声（登録した声と {voiced.Score:0.00}）"));
        }

        return voices;
    }

    private static bool Learn(StandbySession session, SegmentVoice? voiced, LiveResult? result)
    {
        // No memory means a Bluetooth session with no speaker check, so nothing is learned.
        if (session.Memory is not { } memory)
        {
            return false; // Bluetooth ハンズフリーのときは自分の声を判定していない
        }

        var voices = VoicesToLearn(voiced, result);
        if (voices.Count == 0)
        {
            return false;
        }

        foreach (var (embedding, _) in voices)
        {
            memory.Remember(embedding);
        }

        Log.Info($"自分の声として覚えました: {string.Join("・", voices.Select(v => v.Reason))}（覚えた声 {memory.LearnedCount} 件）");
        return true;
    }

    private async Task<LiveResult> FinishLiveAsync(LiveDictation dictation, AudioClip clip, bool spoke = true)
    {
        var clock = Stopwatch.StartNew();
        // FinishAsync is not cancellable here; cancellation goes through dictation.Cancel, which
        // is checked right after.
        var result = await dictation.FinishAsync(CancellationToken.None);
        clock.Stop();
        Log.Info($"リアルタイム変換完了: 音声 {clip.Duration.TotalSeconds:0.0} 秒（送ったのは {result.SentAudioSeconds:0.0} 秒、声の大きさ 最大 RMS {clip.MaxWindowRms():0.0000}）、止めてから {clock.ElapsedMilliseconds} ms、{result.RawText.Length} 文字");

        if (dictation.Cancelled)
        {
            return result; // 止めた入力は、知らせを出さない
        }

        if (!result.HasText)
        {
            // Push-to-talk passes spoke=false when its detector heard no speech, so an empty
            // result ends quietly.
            if (!spoke)
            {
                return result;
            }

            // Clips under 0.4 seconds, and failures where the server refused (login, contract,
            // credits, quota), end with no retry, because batching the same audio would be refused
            // the same way.
            if (clip.Duration < MinDuration || IsRefusal(result.Failure, quotaMessage))
            {
                return result;
            }

            // A realtime failure that is not a refusal gets one batch transcription of the whole
            // clip; with no failure, only a loud enough clip raises the "could not hear" warning.
            if (result.Failure is not null)
            {
                Log.Info("リアルタイム変換が使えなかったので、まとめて変換します");
                await TranscribeAndInsertAsync(clip);
            }
            else if (UsesBluetoothMicrophone && clip.MaxWindowRms() < BluetoothQuietNoticeRms)
            {
                // Only Bluetooth clips below 0.005 RMS are treated as non-speech; a wired
                // microphone always gets the warning.
                Log.Info("何も聞き取れませんでしたが、音が小さく声ではなかったようなので知らせません");
            }
            else
            {
                RaiseNotice("言葉を聞き取れませんでした。マイクの選択や音量を確認してください。", NoticeKind.Warning);
            }

            return result;
        }

        AdminReporter.Resolve(OutOfCreditsKey);
        // 話した文を覚えておき、聞き違いを調べる
        if (!practicing && result.Spoken.Trim().Length > 0)
        {
            // The spoken text is remembered on the UI thread, and the misheard-word check runs on
            // it; practice text is excluded so drills do not feed the check.
            dispatcher.BeginInvoke(() =>
            {
                Practice.RememberText(result.Spoken);
                _ = CheckMisheardAsync();
            });
        }
        return result;
    }

    /// <summary>サーバーが断った失敗か（まとめて変換し直しても同じなので、し直さない）</summary>
    internal static bool IsRefusal(string? failure, string? quota) =>
        failure is "音声入力が一時的に使えません。管理者にお問い合わせください。"
            or "ログインが切れました。設定画面から、もう一度ログインしてください。"
            or "契約が確認できません。会員ページで確認してください。"
            or "使えるポイントを使い切りました。会員ページで確認してください。"
            or LoginRequiredMessage
        || (failure is not null && failure == quota);

    private void ReportUsage(LiveDictation dictation)
    {
        // Only dictations that used a server key and sent audio are reported; a zero-second
        // dictation is skipped.
        if (!dictation.UsesServerKey || dictation.SentAudioSeconds <= 0)
        {
            return;
        }

        usage.ReportAsync(dictation.SentAudioSeconds);
    }

    /// <summary>リアルタイムの文字起こしが使えなかったとき、区切りをまとめて文字にして入れる</summary>
    private async Task TranscribeAndInsertAsync(AudioClip clip)
    {
        var clock = Stopwatch.StartNew();
        var context = new TranscriptionContext(Language, Prompt, Settings.Keywords);
        // Reading the token before the request means a logout in the meantime produces the login
        // message rather than a server call.
        var token = LoginToken ?? throw new TranscriptionException(MissingLoginMessage);
        string raw;
        try
        {
            raw = await OpenAi.TranscribeAsync(clip, Server, token, context, CancellationToken.None);
        }
        catch (TranscriptionException e) when (e.InnerException is ServerException { Kind: ServerErrorKind.QuotaExceeded })
        {
            // Only the quota case is recorded here; every TranscriptionException is rethrown to
            // FinishSegmentAsync or FinishTalkAsync.
            quotaMessage = e.Message;
            throw;
        }

        Log.Info($"文字起こし完了: サーバーの中継、音声 {clip.Duration.TotalSeconds:0.0} 秒 → {clock.ElapsedMilliseconds} ms、{raw.Length} 文字");
        AdminReporter.Resolve(OutOfCreditsKey);

        // Text that becomes empty after post-processing gets the short warning and types nothing.
        var text = TextPostProcessor.Process(raw);
        if (text.Length == 0)
        {
            RaiseNotice("言葉を聞き取れませんでした。", NoticeKind.Warning);
            return;
        }

        // The target window is prepared once before the pieces are typed.
        await inserter.PrepareTargetAsync();
        var restyle = Restyler();
        // The detector splits the final text into key presses, fixed snippet text and free text;
        // only free text goes through the restyler, and a failed restyle falls back to the
        // original text.
        foreach (var piece in new VoiceKeyDetector(Settings.VoiceKeys, Settings.Snippets).Push(text, true))
        {
            if (piece.Keys is { } pressed)
            {
                await inserter.PressKeysAsync(pressed);
            }
            else if (restyle is not null && !piece.Fixed)
            {
                await inserter.InsertAsync(await RestyleOrKeepAsync(restyle, piece.Text));
            }
            else
            {
                await inserter.InsertAsync(piece.Text);
            }
        }
    }

    public async Task StopStandbyAsync()
    {
        var session = standby;
        if (session is null)
        {
            return;
        }

        // Standby is cleared first, so SamplesAvailable stops writing to this session, segment
        // callbacks see it is no longer current, and a second call returns early.
        standby = null;
        watchdog.Stop();
        if (recorder.IsRecording)
        {
            try
            {
                await recorder.StopAsync();
            }
            catch (Exception e)
            {
                Log.Warn("待機の録音を止めるときにエラーが出ました", e);
            }
        }

        // The recorder is stopped before the channel completes, and the worker is awaited before
        // EndSegment and disposal, so the listener never runs on disposed models.
        session.Audio.Writer.TryComplete();
        await session.Worker;
        // 入力の途中なら、仕上げが終わってから待機していない状態に戻る
        var speaking = session.SegmentActive;
        // SegmentActive is read before EndSegment, because it shows whether a segment was still
        // being typed when standby stopped.
        EndSegment(session);
        DisposeSession(session);
        SetHearingOthers(null, false);
        Log.Info("待機をやめました");
        // With a segment still in progress, the state is left for FinishSegmentAsync, which sets
        // Idle once standby is null.
        if (!speaking)
        {
            SetState(AppState.Idle);
        }
    }

    public async Task RestartStandbyAsync()
    {
        if (standby is null)
        {
            return;
        }

        await StopStandbyAsync();
        // Waits up to 200 × 50 ms, ten seconds, for in-flight segments to finish; if it is still
        // not Idle, StartStandby simply does nothing.
        for (var i = 0; i < 200 && State != AppState.Idle; i++)
        {
            await Task.Delay(50);
        }

        StartStandby();
    }

    private static void DisposeSession(StandbySession session)
    {
        // Learned voices are flushed to the store before the speaker models are released.
        session.Memory?.Flush();
        session.Voice.Dispose();
        session.Verify.Dispose();
        session.Speaker?.Dispose();
    }

    /// <summary>
    /// While standby runs, the count comes from its live memory, which may hold voices not yet
    /// flushed; otherwise from the stored voiceprint; otherwise 0.
    /// </summary>
    public int LearnedVoiceCount =>
        standby?.Memory?.LearnedCount ?? voiceprints.Load()?.LearnedCount ?? 0;

    public async Task ForgetLearnedVoicesAsync()
    {
        // A running session holds its own VoiceMemory, which DisposeSession flushes to the store,
        // so standby is stopped before the learned voices are removed.
        var restart = standby is not null;
        if (restart)
        {
            await StopStandbyAsync();
        }

        // Only a voiceprint that actually has learned voices is rewritten.
        if (voiceprints.Load() is { LearnedCount: > 0 } voiceprint)
        {
            voiceprints.Save(voiceprint.WithoutLearned(), $"覚えた声を消しました（{voiceprint.LearnedCount} 件）");
        }

        if (!restart)
        {
            return;
        }

        for (var i = 0; i < 200 && State != AppState.Idle; i++)
        {
            await Task.Delay(50);
        }

        StartStandby();
    }

    private async Task<bool> DownloadStandbyModelsAsync()
    {
        RaiseNotice($"待機に使う声の判定のモデル（約 {StandbyModels.MissingMegabytes}MB）をダウンロードしています。終わったら待機を始めます。", NoticeKind.Info);
        try
        {
            var shown = 0;
            var progress = new Progress<double>(fraction =>
            {
                var percent = Math.Clamp((int)(fraction * 100), 0, 100);
                // Shows progress in 25 % steps and never at 100 %. For example, 0.6 gives 60,
                // which passes 0 + 25, so shown becomes 50 and "50%" appears; 0.7 gives 70, below
                // 75, and is skipped.
                if (percent < shown + 25 || percent >= 100)
                {
                    return;
                }

                shown = percent / 25 * 25;
                RaiseNotice($"ダウンロードしています… {shown}%", NoticeKind.Info);
            });
            await StandbyModels.DownloadMissingAsync(DownloadHttp, progress, CancellationToken.None);
            return true;
        }
        catch (Exception e)
        {
            Log.Error("待機に使うモデルをダウンロードできませんでした", e);
            RaiseNotice($"待機に使うモデルをダウンロードできませんでした。\n（{e.Message}）", NoticeKind.Error);
            return false;
        }
    }

    // ================================================================
    //  押して話す
    // ================================================================

    private string HoldToTalkNotice =>
        $"「{Settings.TalkKeyName}」キーを押している間だけ話せます（設定の「声とマイク」で変えられます）。";

    private void OnTalkKeyDown()
    {
        // Each press resets the combined flag, so an earlier shortcut does not block this press.
        talkKeyHeld = true;
        talkKeyCombined = false;
        if (!Settings.HoldToTalk)
        {
            return;
        }

        // Ctrl などは、ほかのキーと組み合わせて使われないかを確かめてから始める
        if (TalkKeyGate.IsModifier(Settings.TalkKeyCode))
        {
            // Modifier keys start only after the 300 ms timer; other keys start at once.
            talkKeyWait.Start();
            return;
        }

        StartTalk(true);
    }

    private void OnTalkKeyCombined()
    {
        talkKeyCombined = true;
        talkKeyWait.Stop();
    }

    private void OnTalkKeyUp()
    {
        talkKeyHeld = false;
        talkKeyWait.Stop();
        // Only sessions started by holding the key stop on release; a session started by toggle
        // keeps running.
        if (talk is { Held: true } session)
        {
            _ = FinishTalkAsync(session, "キーを離したので止めます");
        }
    }

    public async void StartTalk(bool held = false)
    {
        // Push-to-talk is refused while standby runs, another talk runs, a segment transcribes or
        // a download starts.
        if (State != AppState.Idle || standby is not null || talk is not null || starting)
        {
            return;
        }

        halted = false;

        if (GetSetupProblem() is { } setupProblem)
        {
            RaiseNotice(setupProblem, NoticeKind.Warning);
            LoginRequested?.Invoke();
            return;
        }

        // The text field is checked before the microphone opens, so nothing is recorded when there
        // is nowhere to type.
        if (!CanTypeNow("マイクを開きません"))
        {
            return;
        }

        // Push-to-talk needs only the voice-activity model, which is downloaded on demand; after
        // the download every guard is checked again, and a key released meanwhile cancels the
        // start.
        if (!StandbyModels.Voice.IsDownloaded)
        {
            starting = true;
            try
            {
                if (!await DownloadVoiceModelAsync())
                {
                    return;
                }
            }
            finally
            {
                starting = false;
            }

            if (State != AppState.Idle || standby is not null || talk is not null)
            {
                return;
            }

            // ダウンロードのあいだにキーを離していたら、始めない
            if (held && !talkKeyHeld)
            {
                return;
            }
        }

        VoiceActivity voice;
        try
        {
            voice = new VoiceActivity(StandbyModels.Voice.FilePath);
        }
        catch (Exception e)
        {
            Log.Error("黙ったら止めるための声の判定を準備できませんでした", e);
            RaiseNotice($"音声入力の準備ができませんでした。\n（{e.Message}）", NoticeKind.Error);
            return;
        }

        // The dictation is created before the microphone opens, so its connection can start while
        // the device initialises; failures go straight to OnDictationFailed.
        var dictation = CreateDictation();
        dictation.Failed += OnDictationFailed;
        var session = new TalkSession(voice, dictation, held);
        // Published with Volatile.Write before the recorder starts, so the recorder thread sees
        // the session with its first buffer.
        Volatile.Write(ref talk, session);
        var clock = Stopwatch.StartNew();
        try
        {
            recorder.Start(Settings.MicrophoneName, true);
        }
        catch (Exception e)
        {
            // If the microphone fails to open, the session is unpublished, its model closed, and
            // the dictation cancelled and disposed in the background.
            Volatile.Write(ref talk, null);
            session.Close();
            dictation.Cancel();
            _ = dictation.DisposeAsync().AsTask();
            Log.Error("押して話すためにマイクを開けませんでした", e);
            RaiseNotice("マイクを使えませんでした。マイクがつながっているか、Windows の設定（プライバシー → マイク）で使用が許可されているか確認してください。", NoticeKind.Error);
            return;
        }

        session.OpenMs = clock.ElapsedMilliseconds;
        // The tick at which the microphone opened; the watchdog measures a stall from the later of
        // this and the last data, so a new session does not inherit an old timestamp.
        session.OpenedTick = Environment.TickCount64;
        Log.Info(held
            ? $"キーを押している間だけ話すために、マイクを開きました（開くのに {session.OpenMs} ms）"
            : $"押して話すためにマイクを開きました（Bluetooth イヤホンのマイク。開くのに {session.OpenMs} ms。自分の声の判定はしません）");

        // マイクを開いている間にキーを離したときは、ここで止める
        if (held && !talkKeyHeld)
        {
            // Opening the device can take a noticeable time; a release during that time stops the
            // session now, because OnTalkKeyUp saw no held session then.
            _ = FinishTalkAsync(session, "マイクを開いている間にキーを離したので止めます");
        }

        watchdog.Start();
        SetState(AppState.Recording);
    }

    public void StopTalk()
    {
        if (talk is { } session)
        {
            _ = FinishTalkAsync(session, "もう一度押されたので止めます");
        }
    }

    private void OnTalkAutoStop(TalkSession session)
    {
        // Silence finishes normally; NoSpeech and NoSound discard the dictation, and NoSound also
        // warns about the microphone.
        switch (session.Detector.Reason)
        {
            case AutoStopReason.Silence:
                _ = FinishTalkAsync(session, "話し終わって黙ったので、自動で止めます");
                return;
            case AutoStopReason.NoSpeech:
                _ = FinishTalkAsync(session, "押してから話し始めなかったので、何も入れずに止めます", null, true);
                return;
            case AutoStopReason.NoSound:
                _ = FinishTalkAsync(session, "マイクの音が届かなかったので、何も入れずに止めます", "マイクの音が届きませんでした。イヤホンがつながっているか確認してください。", true);
                return;
            default:
                return;
        }
    }

    private async Task FinishTalkAsync(TalkSession session, string reason, string? notice = null, bool discard = false)
    {
        // Only the first caller for this session wins the CompareExchange; key-up, auto-stop, the
        // watchdog, lock and emergency stop may all race here.
        if (Interlocked.CompareExchange(ref talk, null, session) != session)
        {
            return;
        }

        watchdog.Stop();
        SetState(AppState.Transcribing);
        // An empty clip stands in when the recorder was already stopped, so logging and
        // FinishLiveAsync still get a clip of zero duration.
        var clip = new AudioClip(Array.Empty<short>());
        if (recorder.IsRecording)
        {
            try
            {
                clip = await recorder.StopAsync();
            }
            catch (Exception e)
            {
                Log.Warn("押して話すために開いたマイクを閉じるときにエラーが出ました", e);
            }
        }

        // Close disposes the voice model under the session lock, so the detector values read next
        // are final.
        session.Close();
        var detector = session.Detector;
        var firstSound = detector.FirstSoundMs is { } firstSoundMs
            ? $"マイクの音が届くまで {firstSoundMs} ms"
            : "マイクの音が届かなかった";
        Log.Info($"{reason}（マイクを開くのに {session.OpenMs} ms、{firstSound}、開いていたのは {detector.ElapsedMs / 1000d:0.0} 秒、声は{(detector.Spoke ? "あり" : "なし")}）");
        if (notice is not null)
        {
            RaiseNotice(notice, NoticeKind.Warning);
        }

        // An emergency stop between pressing and finishing cancels the dictation, so nothing is
        // typed.
        if (halted)
        {
            session.Dictation.Cancel();
        }

        // The dictation is added to the finishing list before any await, so a later emergency stop
        // can reach it.
        finishing.Add(session.Dictation);
        try
        {
            if (discard)
            {
                session.Dictation.Cancel();
                return;
            }

            // detector.Spoke tells FinishLiveAsync whether speech was heard, so an empty result
            // with no speech raises no notice.
            await FinishLiveAsync(session.Dictation, clip, detector.Spoke);
        }
        catch (TranscriptionException e)
        {
            NotifyAdminIfNeeded(e.Message);
            OnDictationFailed(e.Message);
        }
        catch (Exception e)
        {
            Log.Error("押して話した入力でエラーが出ました", e);
            RaiseNotice($"エラーが起きました。\n（{e.Message}）", NoticeKind.Error);
        }
        finally
        {
            finishing.Remove(session.Dictation);
            ReportUsage(session.Dictation);
            await session.Dictation.DisposeAsync();
            // Returns to Idle only when neither mode is running, since a new session may already
            // have started during the await.
            if (standby is null && talk is null)
            {
                SetState(AppState.Idle);
            }
        }
    }

    private async Task<bool> DownloadVoiceModelAsync()
    {
        RaiseNotice("音声入力の準備をしています（約 1MB のダウンロード）。終わったら聞き取りを始めます。", NoticeKind.Info);
        try
        {
            // Only the voice-activity model is downloaded; progress is not shown.
            await StandbyModels.DownloadMissingAsync(DownloadHttp, [StandbyModels.Voice], new Progress<double>(), CancellationToken.None);
            return true;
        }
        catch (Exception e)
        {
            Log.Error("黙ったら止めるための声の判定のモデルをダウンロードできませんでした", e);
            RaiseNotice($"音声入力に使うモデルをダウンロードできませんでした。\n（{e.Message}）", NoticeKind.Error);
            return false;
        }
    }

    // ================================================================
    //  マイクの見張り
    // ================================================================

    private async Task OnMicrophoneLostAsync(string reason)
    {
        // For push-to-talk, a lost microphone ends the session with what was captured, plus a
        // warning; only standby tries to reopen.
        if (talk is { } talking)
        {
            await FinishTalkAsync(talking, reason + "。押して話すのをここまでで止めます", "マイクからの音が途切れました。イヤホンがつながっているか確認してください。");
            return;
        }

        var session = standby;
        // Ignored when standby is off or a reopen is already running.
        if (session is null || reopening)
        {
            return;
        }

        reopening = true;
        try
        {
            Log.Warn(reason + "。つながり次第、マイクを開き直します");
            if (recorder.IsRecording)
            {
                try
                {
                    await recorder.StopAsync();
                }
                catch (Exception e)
                {
                    Log.Warn("途切れたマイクを閉じるときにエラーが出ました", e);
                }
            }

            // 途切れたところで区切る
            session.Audio.Writer.TryWrite(Array.Empty<short>());
            // The warning is shown once per outage; reopening in CheckMicrophoneAsync resets the
            // flag.
            if (!microphoneLost && standby == session)
            {
                microphoneLost = true;
                RaiseNotice("マイクからの音が途切れました。つながり次第、待機を続けます。", NoticeKind.Warning);
            }
        }
        finally
        {
            reopening = false;
        }
    }

    private async Task CheckMicrophoneAsync()
    {
        if (talk is { } talking)
        {
            // For example, opened at tick 10,000 with last data at 2,000 from an earlier
            // recording, and now 12,000: the gap is 2,000 ms from opening, below 3,000, so no
            // stall.
            if (recorder.IsRecording && Environment.TickCount64 - Math.Max(recorder.LastDataTick, talking.OpenedTick) > MicrophoneStallMs)
            {
                await OnMicrophoneLostAsync($"マイクから {MicrophoneStallMs / 1000} 秒以上音が届きません");
            }

            return;
        }

        if (standby is null || reopening)
        {
            return;
        }

        // While recording: no data for more than 3 seconds counts as a lost microphone. When
        // running on a fallback device, every fifth tick (about five seconds) checks whether the
        // configured device is back, and restarts standby on it if so.
        if (recorder.IsRecording)
        {
            if (Environment.TickCount64 - recorder.LastDataTick > MicrophoneStallMs)
            {
                await OnMicrophoneLostAsync($"マイクから {MicrophoneStallMs / 1000} 秒以上音が届きません");
                return;
            }

            // 設定のマイクがつながったら、そのマイクで聞き直す
            if (recorder.MissingMicrophone is { } missing
                && ++fallbackWatchTicks % 5 == 0
                && AudioRecorder.ListMicrophones().Any(m => m.Name == missing))
            {
                Log.Info($"設定のマイク「{missing.Trim()}」がつながったので、そのマイクで待機し直します");
                await RestartStandbyAsync();
            }

            return;
        }

        // If the device type changed while the microphone was gone, the session was built for the
        // wrong mode, so standby restarts instead of reopening.
        if (standby is { } session && UsesBluetoothMicrophone != session.Bluetooth)
        {
            Log.Info(session.Bluetooth
                ? "マイクが Bluetooth イヤホンではなくなったので、自分の声を判定する待機に切り替えます"
                : "マイクが Bluetooth イヤホンに変わったので、自分の声を判定しない待機に切り替えます");
            await RestartStandbyAsync();
            return;
        }

        try
        {
            // Reopen is tried once per tick; a failure is silent and the next tick tries again.
            recorder.Start(Settings.MicrophoneName, false);
        }
        catch
        {
            return;
        }

        Log.Info("マイクを開き直したので、待機を続けます");
        microphoneLost = false;
        // The fallback notice, when shown, replaces the generic reconnected notice.
        if (!NoticeMicrophoneFallback())
        {
            RaiseNotice("マイクがつながったので、待機を続けます。", NoticeKind.Info);
        }
    }

    public async Task ApplyUpdateAsync()
    {
        if (Updater.ReadyVersion is null)
        {
            return;
        }

        // Captured before stopping, so the restarted app can be told whether standby was on.
        var wasStandby = standby is not null;
        if (talk is { } talking)
        {
            await FinishTalkAsync(talking, "新しい版に更新するので止めます");
        }

        if (standby is not null)
        {
            await StopStandbyAsync();
        }

        // Gives in-flight segments up to ten seconds to finish before the app restarts.
        for (var i = 0; i < 200 && State != AppState.Idle; i++)
        {
            await Task.Delay(50);
        }

        Updater.ApplyAndRestart(wasStandby);
    }

    public async Task EmergencyStopAsync()
    {
        var session = standby;
        var talking = talk;
        // With nothing running or finishing, the stop does nothing and shows no notice.
        if (session is null && talking is null && finishing.Count == 0)
        {
            return;
        }

        // halted is set before any await, so segments that finish later cancel their own
        // dictations too; the next StartStandby or StartTalk clears it.
        halted = true;
        Log.Info("Ctrl が 3 回続けて押されたので、緊急停止します（入れかけの文字は入れず、待機もやめます）");
        foreach (var dictation in finishing)
        {
            dictation.Cancel();
        }

        // The segment being typed right now is not in the finishing list yet, so it is cancelled
        // directly.
        session?.Dictation?.Cancel();
        if (session is not null)
        {
            await StopStandbyAsync();
        }

        if (talking is not null)
        {
            // Push-to-talk is finished with discard=true, so no text is typed even if speech was
            // captured.
            await FinishTalkAsync(talking, "緊急停止したので、何も入れずに止めます", null, true);
        }

        RaiseNotice("緊急停止しました。入れかけの文字は入れず、待機もやめました。\n始めるときは、もう一度マイクボタンを押してください。", NoticeKind.Warning);
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // SessionSwitch is raised on a system thread; the reason is copied and handled on the
        // dispatcher.
        var reason = e.Reason;
        dispatcher.BeginInvoke(() =>
        {
            // A lock ends push-to-talk directly; standby is left to lockGuard, which can resume it
            // after unlock.
            if (reason == SessionSwitchReason.SessionLock && talk is { } talking)
            {
                _ = FinishTalkAsync(talking, "PC がロックされたので、押して話すのを止めます");
            }

            _ = lockGuard.HandleAsync(reason);
        });
    }

    private async Task ResumeStandbyAfterLockAsync()
    {
        // Waits up to ten seconds for Idle before starting standby again after unlock.
        for (var i = 0; i < 200 && State != AppState.Idle; i++)
        {
            await Task.Delay(50);
        }

        StartStandby();
    }

    private bool CanTypeNow(string what)
    {
        // During practice, input goes to the practice window, so no text-field check is needed.
        if (practicing)
        {
            return true;
        }

        var check = textField.Check(true);
        if (check.CanType)
        {
            return true;
        }

        Log.Info($"文字を入れられる場所がないので、{what}（{check.Text}）");
        // The probe decides whether this miss deserves a visible notice; every miss is logged
        // either way.
        if (textField.ShouldNotice())
        {
            dispatcher.BeginInvoke(() =>
                RaiseNotice("文字を入れる場所がありません。入力したい場所をクリックしてから話してください。", NoticeKind.Warning));
        }

        return false;
    }

    // ================================================================
    //  ログイン
    // ================================================================

    public string? GetSetupProblem()
    {
        // The only setup problem checked here is login; it is used as a gate by both StartStandby
        // and StartTalk.
        if (IsLoggedIn)
        {
            return null;
        }

        Log.Info("ログインしていないので、音声入力を使えません");
        return MissingLoginMessage;
    }

    private string MissingLoginMessage => loginExpired
        ? "ログインが切れました。設定画面から、もう一度ログインしてください。"
        : LoginRequiredMessage;

    public async Task<LoginResult> LoginAsync(string email, string code)
    {
        var result = await Server.VerifyAsync(email, code, Environment.MachineName);
        return CompleteLogin(result);
    }

    public async Task<LoginResult> LoginWithPasswordAsync(string email, string password)
    {
        var result = await Server.LoginWithPasswordAsync(email, password, Environment.MachineName);
        return CompleteLogin(result);
    }

    /// <summary>ブラウザでほかのサービスのアカウントでログインし、戻ってくるのを待つ</summary>
    public async Task<LoginResult> LoginWithProviderAsync(string provider, CancellationToken cancellationToken)
    {
        // 32 random bytes encode to 44 base64 characters with one "=" padding; trimming it and
        // swapping "+" and "/" for "-" and "_" gives a 43-character URL-safe session id.
        var session = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        using var receiver = new LoginReceiver();
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends waiting either when the caller cancels or after ten minutes.
        waiting.CancelAfter(SocialLoginTimeout);
        if (!UiHelpers.OpenUrl(Server.SocialLoginUrl(provider, session, receiver.Port)))
        {
            throw new ServerException(ServerErrorKind.Unexpected, "ブラウザを開けませんでした。メールアドレスとパスワードでログインしてください。");
        }

        Log.Info($"ブラウザで {provider} のログインを開きました");
        var arrived = receiver.WaitAsync(waiting.Token);
        try
        {
            SocialLoginPoll poll;
            while (true)
            {
                // Each round waits for either the local redirect or a two-second tick; only the
                // redirect finishes the login, while polling only detects a server-side failure.
                var tick = Task.Delay(SocialPollInterval, waiting.Token);
                if (await Task.WhenAny(arrived, tick) == arrived)
                {
                    using var callback = await arrived;
                    return await FinishSocialLoginAsync(session, callback, waiting.Token);
                }

                await tick;
                try
                {
                    poll = await Server.PollSocialLoginAsync(session, Environment.MachineName, null, waiting.Token);
                }
                catch (ServerException e) when (e.Kind is ServerErrorKind.Network or ServerErrorKind.Unavailable)
                {
                    // Network and availability errors during polling are logged, and polling
                    // carries on until timeout.
                    Log.Warn($"ブラウザのログインを確かめられませんでした（聞き直します）: {e.Message}");
                    continue;
                }

                if (poll.Status == "failed")
                {
                    break;
                }
            }

            // Reached only after a "failed" poll; the server's message is used when present.
            throw new ServerException(ServerErrorKind.Unexpected, poll.Message ?? "ログインできませんでした。もう一度お試しください。");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the ten-minute timeout becomes this error; a caller's own cancellation is
            // rethrown unchanged.
            throw new ServerException(ServerErrorKind.Unexpected, "ログインを待つ時間が過ぎました。もう一度お試しください。");
        }
        finally
        {
            waiting.Cancel();
            // Cancels the wait and observes any exception on the redirect task, so an abandoned
            // faulted task does not surface as an unobserved exception.
            _ = arrived.ContinueWith(t => t.Exception, TaskScheduler.Default);
        }
    }

    private async Task<LoginResult> FinishSocialLoginAsync(string session, LoginCallback callback, CancellationToken cancellationToken)
    {
        try
        {
            // The redirect's code is sent with the session id to complete the login on the server.
            var poll = await Server.PollSocialLoginAsync(session, Environment.MachineName, callback.Code, cancellationToken);
            if (poll.Result is not { } result)
            {
                throw new ServerException(ServerErrorKind.Unexpected, poll.Message ?? "ログインできませんでした。もう一度お試しください。");
            }

            var done = CompleteLogin(result);
            // After the login is saved, the browser is sent to the done page, or to signup when
            // the account is not active.
            await callback.RedirectAsync(Server.PageUrl(result.Active ? "auth/done" : "signup?from=app"));
            return done;
        }
        catch (ServerException)
        {
            // On any server error the browser shows the error page before the exception
            // propagates.
            await callback.RedirectAsync(Server.PageUrl("auth/done?error=1"));
            throw;
        }
    }

    private LoginResult CompleteLogin(LoginResult result)
    {
        loginExpired = false;
        // Emails are compared trimmed and case-insensitive; only a real change of account
        // separates practice data and hints, and a first login with no previous email does not.
        if (Settings.LoginEmail is { Length: > 0 } previous
            && result.Email.Length > 0
            && !string.Equals(previous.Trim(), result.Email.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // The account switch runs before the new token is saved, so the reset settings are
            // stored first and the sync triggered below uploads under the new account.
            SwitchAccountData(previous, result.Email);
        }

        var problem = SaveLogin(Secret.Protect(result.Token), result.Email);
        if (problem is not null)
        {
            // A save failure is raised as a ServerException, so the login screen reports it like
            // any other login error.
            throw new ServerException(ServerErrorKind.Unexpected, problem);
        }

        if (standby is not null)
        {
            // With standby running, a key is prefetched for the new login right away.
            PrepareRealtimeKey();
        }

        RequestSync();
        _ = RefreshJobWordsAsync();
        return result;
    }

    public async Task LogoutAsync()
    {
        if (LoginToken is { } token)
        {
            try
            {
                await Server.LogoutAsync(token);
            }
            catch (ServerException e)
            {
                Log.Warn($"サーバーでログアウトできませんでしたが、このPCのログインは消します（{e.Status} {e.Code}）");
            }
        }

        // The local login is cleared whether or not the server logout succeeded.
        loginExpired = false;
        SaveLogin(null, Settings.LoginEmail);
        Log.Info("このPCのログインを消しました");
        // Push-to-talk is discarded and standby stopped after the token is cleared, so nothing
        // more is sent for this account.
        if (talk is { } talking)
        {
            await FinishTalkAsync(talking, "ログアウトしたので止めます", null, true);
        }

        if (standby is not null)
        {
            await StopStandbyAsync();
        }
    }

    public async Task<AccountStatus?> GetAccountAsync()
    {
        if (LoginToken is not { } token)
        {
            return null;
        }

        try
        {
            return await Server.GetAccountAsync(token);
        }
        catch (ServerException e) when (e.Kind == ServerErrorKind.Unauthorized)
        {
            // An unauthorized answer clears the stored login and returns null, as if the user were
            // logged out.
            OnServerUnauthorized();
            return null;
        }
    }

    public async Task<Uri?> AccountLinkAsync()
    {
        if (LoginToken is not { } token)
        {
            return null;
        }

        try
        {
            return await Server.AccountLinkAsync(token);
        }
        catch (ServerException e)
        {
            if (e.Kind == ServerErrorKind.Unauthorized)
            {
                OnServerUnauthorized();
            }

            Log.Warn($"会員ページのリンクをもらえませんでした: {e.Message}");
            return null;
        }
    }

    private void OnServerUnauthorized()
    {
        // Returns early when no token is stored, so repeated unauthorized answers clear the login
        // and set loginExpired only once.
        if (Settings.LoginTokenProtected is null)
        {
            return;
        }

        Log.Warn("サーバーがログインを受け付けなかったので、このPCのログインを消します");
        loginExpired = true;
        SaveLogin(null, Settings.LoginEmail);
    }

    private string? SaveLogin(string? tokenProtected, string? email)
    {
        // Any login change drops the cached realtime keys and usage state tied to the previous
        // token.
        keys.Clear();
        usage.Clear();
        var next = Settings.Clone();
        next.LoginTokenProtected = tokenProtected;
        next.LoginEmail = email;
        // Saving goes through ApplySettings, so a changed token also updates Settings and raises
        // SettingsChanged.
        var problem = ApplySettings(next);
        if (problem is not null)
        {
            Log.Warn($"ログインを保存できませんでした: {problem}");
        }

        // The block label is cleared directly rather than through SetServerBlock, since
        // SetupStateChanged is raised synchronously just below.
        ServerBlockLabel = null;
        AccountChanged?.Invoke();
        SetupStateChanged?.Invoke();
        return problem;
    }

    public async Task<string> SendLogsAsync()
    {
        Log.Info("ログを送ります");
        var info = LogBundleInfo.From(Settings, IsLoggedIn, loginExpired, IsStandbyOn, UsesBluetoothMicrophone);
        byte[] bundle;
        try
        {
            // The bundle is built on the thread pool; failures are turned into a ServerException
            // so the caller sees one kind of error.
            bundle = await Task.Run(() => LogBundle.Create(info, null, 8L * 1024 * 1024));
        }
        catch (Exception e)
        {
            Log.Error("送るログをまとめられませんでした", e);
            throw new ServerException(ServerErrorKind.Unexpected, "ログをまとめられませんでした。もう一度お試しください。", 0, null, null, e);
        }

        return await Server.SendLogsAsync(LoginToken, bundle, Environment.MachineName, null);
    }

    private void SetState(AppState state)
    {
        // Setting the same state again raises nothing.
        if (State == state)
        {
            return;
        }

        State = state;
        UpdateTypingWatch();
        StateChanged?.Invoke();
    }

    public void RaiseNotice(string message, NoticeKind kind)
    {
        // Info notices are not logged; warnings and errors are logged with line breaks flattened.
        if (kind != NoticeKind.Info)
        {
            Log.Info($"通知: {message.Replace('\n', ' ')}");
        }

        Notice?.Invoke(message, kind);
    }

    // ================================================================
    //  設定と同期
    // ================================================================

    /// <summary>設定を保存して反映する。保存できなかったときは、その理由を返す</summary>
    public string? ApplySettings(AppSettings next)
    {
        // Timestamps are set only for local edits; while applyingSync is true the values from the
        // sync are kept, so incoming data does not look newer than it is.
        var previous = Settings;
        var now = DateTimeOffset.UtcNow;
        var snippetsChanged = !SameSnippets(next.Snippets, previous.Snippets);
        if (snippetsChanged && !applyingSync)
        {
            next.SnippetsUpdatedAt = now;
        }

        var enterPhraseChanged = next.EnterPhrase != previous.EnterPhrase;
        if (enterPhraseChanged && !applyingSync)
        {
            next.EnterPhraseUpdatedAt = now;
        }

        var jobChanged = next.CurrentJob != previous.CurrentJob;
        if (jobChanged && !applyingSync)
        {
            next.JobUpdatedAt = now;
        }

        if (jobChanged && next.CurrentJob.Length > 0)
        {
            // The current job is put first, duplicates dropped keeping the first, and the list cut
            // to MaxJobs; for example, recent [B, A, C] with current A becomes [A, B, C].
            next.RecentJobs = next.RecentJobs.Prepend(next.CurrentJob).Distinct(StringComparer.Ordinal).Take(AppSettings.MaxJobs).ToList();
        }

        // A next copy without a device id keeps the previous one, so clones made before the id
        // existed do not erase it.
        next.DeviceId ??= previous.DeviceId;
        var vocabularyChanged = !next.Vocabulary.SequenceEqual(previous.Vocabulary);
        try
        {
            // Nothing is applied until the save succeeds; on failure Settings stays as it was and
            // the message is returned.
            SettingsStore.Save(next);
        }
        catch (Exception e)
        {
            Log.Error("設定を保存できませんでした", e);
            return $"設定を保存できませんでした。\n（{e.Message}）";
        }

        Settings = next;
        if (standby is not null
            && (previous.MicrophoneName != next.MicrophoneName || previous.VoiceSensitivity != next.VoiceSensitivity))
        {
            // Standby is rebuilt when the microphone or voice sensitivity changes, because the
            // running session was built with the old values.
            _ = RestartStandbyAsync();
        }

        if (previous.MicrophoneName != next.MicrophoneName)
        {
            UpdateTypingWatch();
        }

        emergencyKeys.TalkKey = next.TalkKeyCode;
        // Switching into hold-to-talk stops a running standby, since the two modes do not run
        // together.
        if (next.HoldToTalk && !previous.HoldToTalk && standby is not null)
        {
            _ = StopStandbyAsync();
        }

        // A sync is requested only for local edits to synced fields, never for changes that came
        // from a sync.
        if (!applyingSync && (snippetsChanged || enterPhraseChanged || vocabularyChanged || jobChanged))
        {
            RequestSync();
        }

        if (jobChanged)
        {
            // A job change updates the practice book, notifies listeners and fetches the new job's
            // words if they are missing.
            Practice.CurrentJob = next.CurrentJob;
            Log.Info(next.CurrentJob.Length > 0
                ? $"転職しました（Lv.{Practice.Level}）"
                : $"見習いに戻りました（Lv.{Practice.Level}）");
            PracticeChanged?.Invoke();
            _ = RefreshJobWordsAsync();
        }

        SettingsChanged?.Invoke();
        return null;
    }

    /// <summary>
    /// Compares pairwise by position, so the same snippets in a different order count as changed.
    /// </summary>
    private static bool SameSnippets(IReadOnlyList<VoiceSnippet> a, IReadOnlyList<VoiceSnippet> b) =>
        a.Count == b.Count
        && a.Zip(b).All(p => p.First.Phrase == p.Second.Phrase && p.First.Text == p.Second.Text);

    /// <summary>少し待ってから同期する（続けて変えたときは、まとめて 1 回にする）</summary>
    public void RequestSync()
    {
        if (!IsLoggedIn)
        {
            return;
        }

        // Restarting the timer debounces requests: three edits one second apart lead to a single
        // sync five seconds after the last.
        syncSoon.Stop();
        syncSoon.Start();
    }

    private async Task SyncAsync()
    {
        if (syncing)
        {
            syncAgain = true;
            return;
        }

        var token = LoginToken;
        if (token is null)
        {
            return;
        }

        syncing = true;
        try
        {
            // Up to three rounds of get, merge and put; a 409 means another PC wrote first, so the
            // loop merges against the fresh remote copy.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var remote = await Server.GetSyncAsync(token);
                // Stops if the login changed during the request, so one account's data is never
                // merged into another's.
                if (LoginToken != token)
                {
                    return;
                }

                // Data written by a newer app format is left alone; nothing is merged and nothing
                // is written.
                if (remote.Data is { Format: > SyncData.CurrentFormat })
                {
                    Log.Info("同期のデータが新しい版のアプリの形なので、この版では同期しません");
                    return;
                }

                // The merged result is applied locally first, then local data is rebuilt and
                // compared in canonical form; an upload happens only when it differs from the
                // remote copy.
                ApplySyncData(SyncData.Merge(LocalSyncData(), remote.Data));
                var local = LocalSyncData();
                if (remote.Data is not null && SameSyncData(local, remote.Data))
                {
                    Log.Info($"同期しました（変わりなし。v{remote.Version}）");
                    return;
                }

                try
                {
                    // The remote version is sent with the upload, which lets the server detect a
                    // concurrent write and answer 409.
                    var version = await Server.PutSyncAsync(token, remote.Version, local);
                    Log.Info($"同期しました（v{version}。聞き取りのヒント {Settings.Vocabulary.Count} 語・定型文 {Settings.Snippets.Count} 件・レベル {Practice.Level}）");
                    return;
                }
                catch (ServerException e) when (e.Status == 409)
                {
                    Log.Info("同期の途中でほかの PC が先に変えたので、合わせ直します");
                }
            }

            // After three conflicts the sync gives up until the next request or the 15-minute
            // timer.
            Log.Warn("ほかの PC と取り合いになったので、同期はあとでやり直します");
        }
        catch (ServerException e)
        {
            Log.Warn($"同期できませんでした（あとでやり直します）: {e.Status} {e.Code} {e.Message}");
        }
        finally
        {
            syncing = false;
            // A request that arrived during the sync is replayed through the debounce, not run
            // immediately.
            if (syncAgain)
            {
                syncAgain = false;
                RequestSync();
            }
        }
    }

    /// <summary>前と違うアカウントでログインしたとき、練習の記録と聞き取りのヒントを分ける</summary>
    private void SwitchAccountData(string previousEmail, string nextEmail)
    {
        Practice.SwitchAccount(previousEmail, nextEmail);
        PracticeChanged?.Invoke();
        var next = Settings.Clone();
        // Hints and their timestamps are emptied, and the update timestamps set to the minimum
        // value, before any sync with the new account.
        next.Vocabulary = [];
        next.VocabularyAddedAt = [];
        next.VocabularyRemovedAt = [];
        next.LearningResetAt = null;
        next.SnippetsUpdatedAt = DateTimeOffset.MinValue;
        next.EnterPhraseUpdatedAt = DateTimeOffset.MinValue;
        next.JobUpdatedAt = DateTimeOffset.MinValue;
        // applyingSync stops ApplySettings from stamping the current time on the cleared fields
        // and from requesting a sync by itself.
        applyingSync = true;
        try
        {
            var problem = ApplySettings(next);
            if (problem is not null)
            {
                Log.Warn($"アカウントを替えたときの設定を保存できませんでした: {problem}");
            }
        }
        finally
        {
            applyingSync = false;
        }

        Log.Info("前と違うアカウントでログインしたので、練習の記録と聞き取りのヒントを分けました");
    }

    /// <summary>今の職業でよく使う言葉を、まだもらっていなければサーバーからもらう</summary>
    private async Task RefreshJobWordsAsync()
    {
        var job = Settings.CurrentJob;
        // Skips when there is no job, a fetch is running, the job's words are already stored, or
        // nobody is logged in.
        if (job.Length == 0 || fetchingJobWords || Settings.JobWords.ContainsKey(job) || LoginToken is not { } token)
        {
            return;
        }

        fetchingJobWords = true;
        try
        {
            var words = await Server.GetJobWordsAsync(token, job);
            await dispatcher.InvokeAsync(() =>
            {
                // If the login changed during the request, the fetched words are not saved.
                if (LoginToken != token)
                {
                    return;
                }

                // KeepJobWords also drops words of jobs that are no longer recent.
                UpdateSettings(s => s.JobWords = KeepJobWords(s, job, words));
                Log.Info($"職業の言葉を {words.Count} 語もらいました（今のヒント {Settings.Keywords.Count} 語）");
            });
        }
        catch (ServerException e)
        {
            Log.Warn($"職業の言葉をもらえませんでした（あとでやり直します）: {e.Status} {e.Code}");
        }
        finally
        {
            // The flag is cleared before the job check below, so the follow-up call is not turned
            // away by its own guard.
            fetchingJobWords = false;
        }

        // もらっている間に職業が変わっていたら、その職業の分ももらう
        if (Settings.CurrentJob != job)
        {
            _ = RefreshJobWordsAsync();
        }
    }

    /// <summary>最近の職業の分だけを残して、もらった言葉を加える</summary>
    private static Dictionary<string, List<string>> KeepJobWords(AppSettings settings, string job, IReadOnlyList<string> words)
    {
        // For example, recent jobs [A, B], current C and fetched D keep the entries for D, C, A
        // and B and drop all others.
        var keep = new HashSet<string>(settings.RecentJobs.Prepend(settings.CurrentJob).Prepend(job), StringComparer.Ordinal);
        var kept = settings.JobWords
            .Where(p => keep.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        kept[job] = words.ToList();
        return kept;
    }

    /// <summary>口調を選んでいてログインしているとき、文を書き換える関数を返す</summary>
    private Func<string, CancellationToken, Task<string>>? Restyler()
    {
        var style = Settings.CurrentStyle;
        // Without a style or a login, no restyler is returned, and callers type text as spoken.
        if (style.Length == 0 || LoginToken is not { } token)
        {
            return null;
        }

        return async (text, cancellationToken) =>
        {
            // The style level is read on the UI thread, because the returned function runs
            // wherever the dictation calls it.
            var level = await dispatcher.InvokeAsync(() => Practice.LevelOfStyle(style));
            var restyled = await Server.RestyleAsync(token, text, style, level, cancellationToken);
            // Translation styles are not counted as style practice and trigger no sync.
            if (!AppSettings.IsTranslation(style))
            {
                await dispatcher.InvokeAsync(() => Practice.StyleUsed(style));
                RequestSync();
            }

            return restyled;
        };
    }

    private static async Task<string> RestyleOrKeepAsync(Func<string, CancellationToken, Task<string>> restyle, string text)
    {
        try
        {
            // An empty rewrite falls back to the original text; only ServerException is caught, so
            // other errors still propagate.
            var restyled = (await restyle(text, CancellationToken.None)).Trim();
            return restyled.Length > 0 ? restyled : text;
        }
        catch (ServerException e)
        {
            Log.Warn($"口調を書き換えられなかったので、話したとおりに入れます: {e.Status} {e.Code}");
            return text;
        }
    }

    public void ChangeStyle(string style)
    {
        UpdateSettings(s => s.Style = style.Length > 0 ? style : null);
        Log.Info(style.Length > 0
            ? $"口調を変えました（Lv.{Practice.LevelOfStyle(style)}）"
            : "口調をふつうに戻しました");
    }

    /// <summary>話した文から聞き違いの候補をサーバーで探し、聞き取りのヒントを見直す</summary>
    private async Task CheckMisheardAsync()
    {
        // Skips when a check is running, the feature is off, or nobody is logged in.
        if (checkingMisheard || !Settings.FindMisheard || LoginToken is not { } token)
        {
            return;
        }

        // A null list means Practice has nothing ready to check yet.
        var texts = Practice.TextsToCheck();
        if (texts is null)
        {
            return;
        }

        checkingMisheard = true;
        try
        {
            // Known words are the current job's words, confirmed words and the vocabulary,
            // de-duplicated, keeping the last 50; vocabulary comes last, so it is the part most
            // likely to fit.
            var known = (Settings.JobWords.GetValueOrDefault(Settings.CurrentJob) ?? new List<string>())
                .Concat(Practice.ConfirmedWords)
                .Concat(Settings.Vocabulary)
                .Distinct(StringComparer.Ordinal)
                .TakeLast(50)
                .ToList();
            var found = await Server.FindMisheardAsync(token, texts, known);
            await dispatcher.InvokeAsync(() => ApplyEvidence(found, texts));
        }
        catch (ServerException e)
        {
            // Practice is told about the failure, and the check is retried on the next trigger.
            Practice.CheckFailed();
            Log.Warn($"聞き違いの候補を調べられませんでした（あとでやり直します）: {e.Status} {e.Code}");
        }
        finally
        {
            checkingMisheard = false;
        }
    }

    private void ApplyEvidence(IReadOnlyList<(string, string, int)> found, IReadOnlyList<string> texts)
    {
        var certain = Practice.AddEvidence(found, texts);
        var harmful = Practice.HarmfulHints(Settings.Vocabulary);
        // Room counts the slots freed by dropping harmful hints; for example, with a maximum of
        // 100, 98 hints and 3 harmful, room is 5.
        var room = AppSettings.MaxVocabulary - (Settings.Vocabulary.Count - harmful.Count);
        var adopt = certain.Where(w => !Settings.Vocabulary.Contains(w)).Take(Math.Max(0, room)).ToList();
        if (harmful.Count > 0 || adopt.Count > 0)
        {
            var now = DateTimeOffset.UtcNow;
            // Harmful words lose their added time and gain a removed time now; adopted words gain
            // an added time and lose any removed time, so a merge on another PC sees the latest
            // decision.
            var addedAt = Settings.VocabularyAddedAt.Where(p => !harmful.Contains(p.Key)).ToDictionary();
            var removedAt = new Dictionary<string, DateTimeOffset>(Settings.VocabularyRemovedAt);
            foreach (var word in harmful)
            {
                removedAt[word] = now;
            }

            foreach (var word in adopt)
            {
                addedAt[word] = now;
                removedAt.Remove(word);
            }

            UpdateSettings(s =>
            {
                s.Vocabulary = [.. s.Vocabulary.Where(w => !harmful.Contains(w)), .. adopt];
                s.VocabularyAddedAt = addedAt;
                s.VocabularyRemovedAt = removedAt;
            });
            // HintAdopted is counted once for each adopted word.
            for (var i = 0; i < adopt.Count; i++)
            {
                Practice.HintAdopted();
            }

            RequestSync();
        }

        // The summary is logged even when nothing changed.
        Log.Info($"聞き違いを調べました（{texts.Count} 文 → {found.Count} 件。数がそろって確かになった言葉 {certain.Count} 件、" +
            $"ヒントに入れた {adopt.Count} 語、悪さをしていたので外した {harmful.Count} 語）");
        PracticeChanged?.Invoke();
    }

    /// <summary>
    /// Two sync payloads are equal when their canonical forms are equal; this is what lets
    /// SyncAsync skip an upload.
    /// </summary>
    private static bool SameSyncData(SyncData a, SyncData b) => a.Canonical() == b.Canonical();

    private SyncData LocalSyncData()
    {
        // EnsureDeviceId may create and save a new id the first time it runs.
        var device = EnsureDeviceId();
        var (expByDevice, expByJob, words) = Practice.ToSync(device);
        return new SyncData
        {
            Vocabulary = Settings.Vocabulary.ToList(),
            VocabularyAddedAt = new Dictionary<string, DateTimeOffset>(Settings.VocabularyAddedAt),
            VocabularyRemovedAt = new Dictionary<string, DateTimeOffset>(Settings.VocabularyRemovedAt),
            ResetAt = Settings.LearningResetAt,
            Snippets = Settings.Snippets.Select(s => new VoiceSnippet { Phrase = s.Phrase, Text = s.Text }).ToList(),
            SnippetsUpdatedAt = Settings.SnippetsUpdatedAt,
            EnterPhrase = Settings.EnterPhrase,
            EnterPhraseUpdatedAt = Settings.EnterPhraseUpdatedAt,
            Job = Settings.Job,
            JobUpdatedAt = Settings.JobUpdatedAt,
            ExpByDevice = expByDevice,
            ExpByJob = expByJob,
            ExpByStyle = Practice.StylesToSync(device),
            Words = words,
        };
    }

    private void ApplySyncData(SyncData merged)
    {
        // Set for the whole merge, so ApplySettings keeps the merged timestamps and requests no
        // sync.
        applyingSync = true;
        try
        {
            var next = Settings.Clone();
            next.Vocabulary = merged.Vocabulary.ToList();
            next.VocabularyAddedAt = new Dictionary<string, DateTimeOffset>(merged.VocabularyAddedAt);
            next.VocabularyRemovedAt = new Dictionary<string, DateTimeOffset>(merged.VocabularyRemovedAt);

            // ほかの PC で後からリセットしていたら、この PC の記録も消す
            var reset = merged.ResetAt is { } resetAt
                && (Settings.LearningResetAt is not { } localResetAt || localResetAt < resetAt);
            // A reset from another PC wins when this PC has no reset time or an older one; it
            // clears practice data here and stores the same reset time, so it is applied only
            // once.
            if (reset)
            {
                Practice.Reset();
                next.LearningResetAt = merged.ResetAt;
                Log.Info("ほかの PC でレベルをリセットしたので、この PC の練習の記録も消しました");
            }

            // Incoming snippets are cut to MaxSnippets.
            next.Snippets = merged.Snippets.Take(AppSettings.MaxSnippets).ToList();
            next.SnippetsUpdatedAt = merged.SnippetsUpdatedAt;
            // The enter phrase and its time are taken only when the merged data has a phrase.
            if (merged.EnterPhrase is { } enterPhrase)
            {
                next.EnterPhrase = enterPhrase;
                next.EnterPhraseUpdatedAt = merged.EnterPhraseUpdatedAt;
            }

            next.Job = merged.Job;
            next.JobUpdatedAt = merged.JobUpdatedAt;

            // Settings are saved only when something differs. Removed times are compared only by
            // count, and added times by key and value.
            var changed = !next.Vocabulary.SequenceEqual(Settings.Vocabulary)
                || !SameSnippets(next.Snippets, Settings.Snippets)
                || next.EnterPhrase != Settings.EnterPhrase
                || next.Job != Settings.Job
                || next.JobUpdatedAt != Settings.JobUpdatedAt
                || next.SnippetsUpdatedAt != Settings.SnippetsUpdatedAt
                || next.EnterPhraseUpdatedAt != Settings.EnterPhraseUpdatedAt;
            if (changed
                || reset
                || next.VocabularyRemovedAt.Count != Settings.VocabularyRemovedAt.Count
                || next.VocabularyAddedAt.Count != Settings.VocabularyAddedAt.Count
                || next.VocabularyAddedAt.Any(p => !Settings.VocabularyAddedAt.TryGetValue(p.Key, out var at) || at != p.Value))
            {
                var problem = ApplySettings(next);
                if (problem is not null)
                {
                    Log.Warn($"同期でもらった設定を保存できませんでした: {problem}");
                }
            }

            // Practice data is always merged from the sync, whether or not settings changed.
            Practice.FromSync(EnsureDeviceId(), merged.ExpByDevice, merged.Words, merged.ExpByJob);
            Practice.StylesFromSync(EnsureDeviceId(), merged.ExpByStyle);
        }
        finally
        {
            applyingSync = false;
        }

        PracticeChanged?.Invoke();
    }

    /// <summary>この PC を見分ける名前。なければ作って保存する</summary>
    private string EnsureDeviceId()
    {
        // The saved id is cached and returned; if none is saved, the cached one is used, and only
        // if neither exists is a new GUID without dashes created.
        if (Settings.DeviceId is { Length: > 0 } saved)
        {
            return deviceId = saved;
        }

        if (deviceId is { } known)
        {
            return known;
        }

        var created = deviceId = Guid.NewGuid().ToString("N");
        var next = Settings.Clone();
        next.DeviceId = created;
        // Saving the new id with applyingSync set means this save stamps no timestamps and
        // requests no sync.
        applyingSync = true;
        try
        {
            ApplySettings(next);
        }
        finally
        {
            applyingSync = false;
        }

        return created;
    }

    // ================================================================
    //  設定画面のマイクを試す／初回の案内と練習
    // ================================================================

    /// <summary>初回の案内の練習を始める・終える。練習の間は、入力を案内の窓にだけ送る</summary>
    public void SetPractice(Action<string>? sink)
    {
        practicing = sink is not null;
        // While practising, the inserter sends text to the practice window on the dispatcher
        // instead of typing into the foreground window.
        inserter.Practice = sink is null ? null : text => dispatcher.BeginInvoke(() => sink(text));
        Log.Info(practicing ? "初回の案内で練習を始めました（入力は案内の窓の中だけ）" : "初回の案内の練習を終えました");
        if (practicing)
        {
            // The slash is cleared when practice starts, since typing goes to the practice window.
            SetTypingBlocked(false);
        }

        UpdateTypingWatch();
    }

    /// <summary>決めた秒数だけ聞いて、文字にして返す（マイクを試す用。この間は入力しない）</summary>
    public async Task<string> ListenForPhraseAsync(
        int seconds,
        Action<float>? level,
        CancellationToken cancellationToken = default)
    {
        // Not logged in: returns an empty result without opening the microphone.
        if (LoginToken is not { } token)
        {
            return "";
        }

        // Counted as a microphone test, so standby does not type while this runs; the finally
        // block always undoes it.
        SetMicrophoneTest(true);
        try
        {
            var clip = await RecordPhraseAsync(seconds, level, cancellationToken);
            // A clip that is probably silent returns empty text without a server call.
            if (clip.IsProbablySilent())
            {
                return "";
            }

            return TextPostProcessor.Process(await OpenAi.TranscribeAsync(
                clip,
                Server,
                token,
                new TranscriptionContext(Language, Prompt, Settings.Keywords),
                cancellationToken));
        }
        finally
        {
            SetMicrophoneTest(false);
        }
    }

    /// <summary>
    /// マイクを試し始める・やめる。試している間は、待機で聞いた声を入力しない
    /// </summary>
    public void SetMicrophoneTest(bool on)
    {
        // Tests can overlap. The count goes 0→1 on the first start and 1→0 on the last end, and
        // only those two changes log and raise the event.
        var after = on
            ? Interlocked.Increment(ref microphoneTests)
            : Interlocked.Decrement(ref microphoneTests);
        // An extra "off" that would push the count below zero resets it to 0 and raises nothing.
        if (after < 0)
        {
            Interlocked.Exchange(ref microphoneTests, 0);
            return;
        }

        if ((on && after != 1) || (!on && after != 0))
        {
            return;
        }

        Log.Info(on ? "設定画面でマイクを試し始めました（その間は入力しません）" : "設定画面でマイクを試すのをやめました");
        // TypingBlockedChanged is raised so the button can show that input is paused during the
        // test.
        dispatcher.BeginInvoke(() => TypingBlockedChanged?.Invoke());
    }

    private async Task<AudioClip> RecordPhraseAsync(int seconds, Action<float>? level, CancellationToken cancellationToken)
    {
        // A separate recorder is opened and disposed here, so the shared standby recorder is left
        // untouched.
        using var recorder = new AudioRecorder();
        if (level is not null)
        {
            recorder.LevelChanged += rms => dispatcher.BeginInvoke(() => level(rms));
        }

        recorder.Start(Settings.MicrophoneName, true);
        await Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken);
        return await recorder.StopAsync();
    }

    /// <summary>
    /// 練習の 1 回分を聞いて文字にする。話し始めたら送り始め、話し終わって黙るか、
    /// 話し始めないまま待ち時間が過ぎるか、最長の時間が過ぎたら止める
    /// </summary>
    private async Task<(AudioClip Clip, string Text)> CapturePracticeAsync(Action<float>? level, CancellationToken cancellationToken)
    {
        // Practice uses the same realtime options as live input, so results match what the user
        // would get in real use.
        var options = new RealtimeOptions(
            LiveModel,
            Language,
            Prompt,
            Settings.Keywords,
            LiveDelay,
            UsesBluetoothMicrophone ? "near_field" : null);
        var texts = new List<string>();
        await using var session = RealtimeTranscriptionSession.Start(TakeRealtimeKeyAsync, options);
        // Completed may be raised on another thread, so the list is locked when written and read.
        session.Completed += (_, text) => { lock (texts) { texts.Add(text); } };

        // Continuations run asynchronously, so TrySetResult from the recorder thread does not
        // resume this method on that thread.
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var pauses = new PauseDetector(PracticePauseMs, 200);
        // 話し始めの音を落とさないよう、話し始める前の少しを取っておく
        var preRoll = new Queue<short[]>();
        // Buffers are counted as 50 ms each, so 500 / 50 gives 10 buffers of pre-roll.
        var preRollBuffers = Math.Max(1, PracticePreRollMs / 50);
        var spoke = false;
        long heardSamples = 0;
        AudioClip clip;
        using (var recorder = new AudioRecorder())
        {
            if (level is not null)
            {
                recorder.LevelChanged += rms => dispatcher.BeginInvoke(() => level(rms));
            }

            recorder.SamplesAvailable += samples =>
            {
                // This handler runs on the recorder thread; spoke, preRoll and heardSamples are
                // used only here until the recorder stops.
                heardSamples += samples.Length;
                var paused = pauses.Process(samples);
                // At the first speech buffer, the pre-roll is flushed before the current buffer,
                // so the first syllable is not lost.
                if (!spoke && pauses.LastBufferWasSpeech)
                {
                    spoke = true;
                    while (preRoll.TryDequeue(out var buffered))
                    {
                        session.AppendAudio(buffered);
                    }
                }

                if (spoke)
                {
                    session.AppendAudio(samples);
                }
                else
                {
                    // The span is copied, since the queue holds it past the callback; the oldest
                    // buffer is dropped when the queue grows past its limit.
                    preRoll.Enqueue(samples.ToArray());
                    if (preRoll.Count > preRollBuffers)
                    {
                        preRoll.Dequeue();
                    }
                }

                var heardSeconds = heardSamples / 16000d;
                // Capture ends at a pause after speech, after 8 seconds in all (128,000 samples),
                // or after 4 seconds with no speech (64,000 samples).
                if ((spoke && paused) || heardSeconds >= PracticeMaxSeconds || (!spoke && heardSeconds >= PracticeWaitSeconds))
                {
                    ended.TrySetResult();
                }
            };
            // A recorder failure ends the capture instead of leaving it waiting.
            recorder.Failed += _ => ended.TrySetResult();
            recorder.Start(Settings.MicrophoneName, true);
            // Cancellation makes the await throw, but the finally still stops the recorder and
            // keeps the clip.
            using (cancellationToken.Register(() => ended.TrySetCanceled(cancellationToken)))
            {
                try
                {
                    await ended.Task;
                }
                finally
                {
                    clip = await recorder.StopAsync();
                }
            }
        }

        // With no speech, the session is disposed without FinishAsync and the result is empty
        // text.
        if (!spoke)
        {
            return (clip, "");
        }

        try
        {
            // Waits up to eight seconds for the final text; usage is reported in the finally, so
            // sent audio is counted even if finishing throws.
            await session.FinishAsync(TimeSpan.FromSeconds(8), cancellationToken);
        }
        finally
        {
            if (session.SentSeconds > 0)
            {
                usage.ReportAsync(session.SentSeconds);
            }
        }

        // A failed session throws, so practice never scores a failure as an empty answer.
        if (session.Failure is { } failure)
        {
            throw new TranscriptionException(failure);
        }

        lock (texts)
        {
            return (clip, TextPostProcessor.Process(string.Concat(texts)));
        }
    }

    /// <summary>練習で当たった声が登録した声に十分似ていれば、自分の声として覚える（裏のスレッドで行う）</summary>
    private void LearnVoiceFromPractice(AudioClip clip)
    {
        if (UsesBluetoothMicrophone)
        {
            return;
        }

        // Runs on a thread-pool thread and blocks on the gate; Dispose also takes the gate, so
        // models are never closed mid-use.
        practiceVoiceGate.Wait();
        try
        {
            if (disposed)
            {
                return;
            }

            // When standby is running, its live memory is used, so a voice learned here also
            // affects scoring at once; otherwise the voiceprint is loaded, and that needs the
            // current models.
            var memory = standby?.Memory;
            VoiceMemory? loaded = null;
            if (memory is null)
            {
                if (!StandbyModels.AllDownloaded
                    || voiceprints.Load() is not { } voiceprint
                    || !StandbyModels.IsCurrent(voiceprint))
                {
                    return;
                }

                memory = loaded = new VoiceMemory(voiceprints, voiceprint);
            }

            // Models are created on first use and kept for later rounds; Dispose closes them.
            practiceVoice ??= (new VoiceActivity(StandbyModels.Voice.FilePath), new SpeakerVerifier(StandbyModels.Speaker.FilePath));
            var (activity, verifier) = practiceVoice.Value;
            var speech = SpeakerVerifier.ExtractSpeech(clip.Samples, activity, out _);
            if (speech is null)
            {
                return;
            }

            var embedding = verifier.EmbedSpeech(speech);
            // The score is against the enrolled voice only. For example, 0.62 is below 0.65 and is
            // not learned.
            var score = memory.ScoreEnrolled(embedding);
            if (score < LearnScore)
            {
                Log.Info($"練習の声は、登録した声と {score:0.00} だったので覚えませんでした");
                return;
            }

            memory.Remember(embedding);
            // Only memory loaded here is flushed; standby's memory is flushed when its session is
            // disposed.
            loaded?.Flush();
            Log.Info($"練習の声を自分の声として覚えました（登録した声と {score:0.00}、覚えた声 {memory.LearnedCount} 件）");
            dispatcher.BeginInvoke(Practice.VoiceLearned);
        }
        catch (Exception e)
        {
            Log.Warn("練習の声を覚えられませんでした", e);
        }
        finally
        {
            practiceVoiceGate.Release();
        }
    }

    /// <summary>練習の 1 巡を始める（比べるための音声を捨てる）</summary>
    public void StartPracticeRound()
    {
        practiceRound.Clear();
    }

    /// <summary>
    /// 練習の 1 回分。聞いて文字にし、当たり外れを記録する。
    /// 確かに言える言葉が外れたときは、聞き取りのヒントに足してよいかを裏で確かめる
    /// </summary>
    public async Task<PracticeOutcome> PracticeOnceAsync(PracticeItem item, Action<float>? level, CancellationToken cancellationToken)
    {
        if (!IsLoggedIn)
        {
            // When logged out, the attempt is recorded with empty text and the microphone is not
            // opened.
            return Practice.Record(item, "");
        }

        // Standby stays silent while the practice word is captured, and is released again even if
        // capture throws.
        SetMicrophoneTest(true);
        AudioClip voice;
        PracticeOutcome outcome;
        try
        {
            var captured = await CapturePracticeAsync(level, cancellationToken);
            voice = captured.Clip;
            outcome = Practice.Record(item, captured.Text);

            if (outcome.Hit)
            {
                // Only hits are considered for voice learning, on a background thread, so the
                // answer returns at once.
                _ = Task.Run(() => LearnVoiceFromPractice(voice));
            }
        }
        finally
        {
            SetMicrophoneTest(false);
        }

        // Only attempts that gained experience are synced.
        if (outcome.GainedExp > 0)
        {
            RequestSync();
        }

        if (outcome.Heard.Length > 0)
        {
            // Comparison clips are the last four earlier hits on other words, taken before this
            // attempt is added to the round.
            var others = practiceRound
                .Where(r => r.Hit && r.Word != item.Word)
                .TakeLast(HintCheckOthers)
                .ToList();
            practiceRound.Add((item.Word, voice, outcome.Hit));

            // A hint check is started only for a missed word that Practice is certain about, that
            // is not already a hint, and when there is room.
            if (!outcome.Hit && Practice.IsCertain(item.Word) && !Settings.Vocabulary.Contains(item.Word) && Settings.Vocabulary.Count < AppSettings.MaxVocabulary)
            {
                _ = TryAdoptHintAsync(item.Word, voice, others);
            }
        }

        Log.Info($"練習: {(outcome.Hit ? "当たり" : "外れ")}（{outcome.Heard.Length} 文字聞き取り）。レベル {Practice.Level}・経験値 {Practice.Exp}");
        return outcome;
    }

    /// <summary>同じ音声で、ヒントを足すと聞き取れるようになり、ほかの言葉も悪くならないときだけ足す</summary>
    private async Task TryAdoptHintAsync(string word, AudioClip clip, List<(string Word, AudioClip Clip, bool Hit)> others)
    {
        await hintCheckGate.WaitAsync();
        try
        {
            // Checked again after waiting on the gate, since another check may have added the word
            // or filled the list.
            if (Settings.Vocabulary.Contains(word) || Settings.Vocabulary.Count >= AppSettings.MaxVocabulary)
            {
                return;
            }

            // The current keywords minus this word, at most 99 of them, are the baseline against
            // which adding the word is tested.
            var keywords = Settings.Keywords.Where(w => w != word).Take(99).ToList();

            // DecideAsync transcribes the clips through TranscribeClipAsync with and without the
            // word; the verdict decides what happens below.
            var result = await HintCheck.DecideAsync(TranscribeClipAsync, word, clip, keywords, [.. others.Select(o => (o.Word, o.Clip))]);
            string explanation;

            switch (result)
            {
                case HintCheck.Verdict.StillMissed:
                    explanation = "練習: ヒントを足しても聞き取れなかったので、足しません";
                    break;
                case HintCheck.Verdict.AlreadyHeard:
                    explanation = "練習: 今のヒントのままでも聞き取れたので（たまたまの外れ）、足しません";
                    break;
                case HintCheck.Verdict.Adopt:
                    await dispatcher.InvokeAsync(() =>
                    {
                        // Checked a third time on the UI thread, because the settings may have
                        // changed during the transcriptions.
                        if (Settings.Vocabulary.Contains(word) || Settings.Vocabulary.Count >= AppSettings.MaxVocabulary)
                        {
                            return; // 確かめている間に、ほかで足されたか、いっぱいになった
                        }

                        // The word gets an added time now and loses any removed time, so sync
                        // treats it as a fresh addition.
                        var addedAt = new Dictionary<string, DateTimeOffset>(Settings.VocabularyAddedAt) { [word] = DateTimeOffset.UtcNow };
                        var removedAt = new Dictionary<string, DateTimeOffset>(Settings.VocabularyRemovedAt);
                        removedAt.Remove(word);
                        UpdateSettings(s =>
                        {
                            s.Vocabulary = [.. s.Vocabulary, word];
                            s.VocabularyAddedAt = addedAt;
                            s.VocabularyRemovedAt = removedAt;
                        });
                        Practice.HintAdopted();
                        Log.Info($"練習: 同じ音声で比べて良くなり、ほかの言葉も悪くならなかったので、聞き取りのヒントに足しました（ヒント {Settings.Vocabulary.Count} 語）");
                        PracticeChanged?.Invoke();
                        RequestSync();
                    });
                    return;
                default:
                    // Any other verdict means adding the word made other practice words worse.
                    explanation = $"練習: ヒントを足すと、ほかの言葉が聞き取れなくなったので、足しません（比べた音声 {others.Count} 件）";
                    break;
            }

            Log.Info(explanation);
        }
        catch (Exception e) when (e is ServerException or TranscriptionException or OperationCanceledException)
        {
            // Server, transcription and cancellation errors leave the hint out; other exceptions
            // propagate.
            Log.Warn($"練習: ヒントを足してよいかを確かめられなかったので、足しません: {e.Message}");
        }
        finally
        {
            hintCheckGate.Release();
        }
    }

    private async Task<string> TranscribeClipAsync(AudioClip clip, IReadOnlyList<string> keywords)
    {
        var options = new RealtimeOptions(
            LiveModel,
            Language,
            Prompt,
            keywords,
            LiveDelay,
            UsesBluetoothMicrophone ? "near_field" : null);
        var texts = new List<string>();
        await using var session = RealtimeTranscriptionSession.Start(TakeRealtimeKeyAsync, options);
        session.Completed += (_, text) => { lock (texts) { texts.Add(text); } };

        // 800 samples at 16 kHz is 50 ms; a 2,000-sample clip is sent as 800, 800 and 400.
        const int chunk = 800;
        for (var offset = 0; offset < clip.Samples.Length; offset += chunk)
        {
            session.AppendAudio(clip.Samples.AsSpan(offset, Math.Min(chunk, clip.Samples.Length - offset)).ToArray());
        }

        // Waits up to eight seconds for the final text, with no cancellation token.
        await session.FinishAsync(TimeSpan.FromSeconds(8));
        if (session.Failure is { } failure)
        {
            throw new TranscriptionException(failure);
        }

        lock (texts)
        {
            return TextPostProcessor.Process(string.Concat(texts));
        }
    }

    /// <summary>レベル・言葉の記録・聞き取りのヒントを消す</summary>
    public void ResetLearning()
    {
        // Setting LearningResetAt to now makes other PCs clear their practice data on their next
        // sync; removed times are kept as they were.
        Practice.Reset();
        UpdateSettings(s =>
        {
            s.Vocabulary = [];
            s.VocabularyAddedAt = [];
            s.LearningResetAt = DateTimeOffset.UtcNow;
        });
        Log.Info("レベルをリセットしました（レベル・言葉の記録・聞き取りのヒントを消しました）");
        PracticeChanged?.Invoke();
        RequestSync();
    }

    /// <summary>練習で外れたことのある言葉のうち、確かめないまま入っていたヒントを一度だけ外す</summary>
    private void RemoveUncheckedHints()
    {
        // Runs at most once; the flag is saved even when nothing is dropped.
        if (Settings.UncheckedHintsRemoved)
        {
            return;
        }
        // Hints with no recorded added time, or added on or after this fixed cutoff, can be
        // dropped; older hints are kept.
        var practiceStarted = new DateTimeOffset(2026, 9, 26, 0, 0, 0, TimeSpan.FromHours(9));

        // A word counts as missed when it has more tries than hits.
        var missed = Practice.Words.Where(w => w.Tries > w.Hits).Select(w => w.Text).ToHashSet(StringComparer.Ordinal);
        var drop = Settings.Vocabulary
            .Where(w => missed.Contains(w)
                && (!Settings.VocabularyAddedAt.TryGetValue(w, out var addedAt) || addedAt >= practiceStarted))
            .ToList();

        var removedAt = new Dictionary<string, DateTimeOffset>(Settings.VocabularyRemovedAt);
        foreach (var word in drop)
        {
            removedAt[word] = DateTimeOffset.UtcNow;
        }

        // Dropped words lose their added time and gain a removed time, so a merge on another PC
        // does not bring them back.
        UpdateSettings(s =>
        {
            s.Vocabulary = [.. s.Vocabulary.Where(w => !drop.Contains(w))];
            s.VocabularyAddedAt = s.VocabularyAddedAt.Where(p => !drop.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            s.VocabularyRemovedAt = removedAt;
            s.UncheckedHintsRemoved = true;
        });
        if (drop.Count > 0)
        {
            Log.Info($"確かめないまま入っていた聞き取りのヒントを {drop.Count} 語外しました");
        }
    }

    /// <summary>設定の写しを変えて反映する。保存できなかったときは知らせる</summary>
    public void UpdateSettings(Action<AppSettings> change)
    {
        // Changes are made to a clone and applied together; a save failure is shown as an error
        // notice.
        var next = Settings.Clone();
        change(next);
        var problem = ApplySettings(next);
        if (problem is not null)
        {
            RaiseNotice(problem, NoticeKind.Error);
        }
    }

    public void Dispose()
    {
        // Event sources and timers are stopped first, so no new work is queued while shutting
        // down.
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        emergencyKeys.Dispose();
        updateTimer.Stop();
        watchdog.Stop();
        typingWatch.Stop();
        syncSoon.Stop();
        syncEvery.Stop();
        // 練習の声を覚えている最中なら、終わるのを少しだけ待ってからモデルを閉じる
        if (practiceVoiceGate.Wait(TimeSpan.FromSeconds(2)))
        {
            // Reached only if the gate was free within two seconds; otherwise the practice models
            // are left as they are and disposed stays false.
            disposed = true;
            if (practiceVoice is { } modelPair)
            {
                modelPair.Activity.Dispose();
                modelPair.Verifier.Dispose();
            }

            practiceVoiceGate.Release();
        }

        // Standby is taken and its channel completed, which ends the worker loop; the session is
        // not awaited here.
        Interlocked.Exchange(ref standby, null)?.Audio.Writer.TryComplete();

        var talkToStop = Interlocked.Exchange(ref talk, null);
        // The talk dictation is cancelled before the recorder goes away, so nothing is typed
        // during shutdown.
        talkToStop?.Dictation.Cancel();

        // The shared recorder is disposed before the talk session's model is closed.
        recorder.Dispose();
        talkToStop?.Close();

        foreground.Dispose();
        messageWindow.Dispose();
        // The HTTP clients are disposed last, after everything that could still send requests.
        apiHttp.Dispose();
        notifyHttp.Dispose();
        DownloadHttp.Dispose();
    }

    /// <summary>待機 1 回分の判定と、いま入力している区切り</summary>
    private sealed class StandbySession
    {
        /// <summary>
        /// Written by the listener handlers on the worker thread and read on the UI thread, hence
        /// volatile.
        /// </summary>
        public volatile bool SegmentActive;

        public required StandbyListener Listener { get; init; }
        public required VoiceActivity Voice { get; init; }
        public required VoiceActivity Verify { get; init; }
        public required SpeakerVerifier? Speaker { get; init; }
        public required VoiceMemory? Memory { get; init; }
        public required bool Bluetooth { get; init; }
        public required float Threshold { get; init; }
        public required Channel<short[]> Audio { get; init; }

        /// <summary>話し始めに用意しておいた、まだ使うと決まっていないつなぎ</summary>
        public LiveDictation? Pending { get; set; }
        /// <summary>
        /// Set in Accepted and cleared in Ended, both on the worker thread; Pending is swapped in
        /// here when a segment is accepted.
        /// </summary>
        public LiveDictation? Dictation { get; set; }
        public List<short[]>? Segment { get; set; }
        public SegmentVoice? Voiced { get; set; }
        /// <summary>
        /// Starts as a completed task, so awaiting Worker before the real task is set returns at
        /// once.
        /// </summary>
        public Task Worker { get; set; } = Task.CompletedTask;
    }

    /// <summary>押して話す 1 回分</summary>
    private sealed class TalkSession
    {
        private readonly VoiceActivity voice;
        /// <summary>
        /// Guards closed and the detector against Close on the UI thread while Process runs on the
        /// recorder thread.
        /// </summary>
        private readonly Lock gate = new();
        private bool closed;

        /// <summary>
        /// A session started by holding the key sets both detector timeouts to int.MaxValue, so
        /// only a release or a lost microphone ends it.
        /// </summary>
        public TalkSession(VoiceActivity voice, LiveDictation dictation, bool held = false)
        {
            this.voice = voice;
            Dictation = dictation;
            Held = held;
            var detector = new AutoStopDetector(new SpeechDetector(voice.Process));
            if (held)
            {
                // キーを押している間は、黙っても止めない
                detector.StopAfterSilenceMs = int.MaxValue;
                detector.NoSpeechTimeoutMs = int.MaxValue;
            }

            Detector = detector;
        }

        public LiveDictation Dictation { get; }
        public bool Held { get; }
        public AutoStopDetector Detector { get; }
        public long OpenMs { get; set; }
        public long OpenedTick { get; set; }

        /// <summary>音を送り、自動で止めるときなら true（録音スレッド）</summary>
        public bool Process(ReadOnlySpan<short> samples)
        {
            // Audio reaches the dictation outside the lock; after Close only the detector step
            // stops, and Process returns false.
            Dictation.AppendAudio(samples);
            lock (gate)
            {
                return !closed && Detector.Process(samples);
            }
        }

        public void Close()
        {
            lock (gate)
            {
                // Close can be called more than once; only the first call disposes the voice
                // model.
                if (closed)
                {
                    return;
                }

                closed = true;
                voice.Dispose();
            }
        }
    }
}
