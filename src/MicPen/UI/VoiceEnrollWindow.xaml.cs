/*
 * Runs voice enrollment: the user reads each sentence aloud, each take becomes a speaker
 * embedding, and after the last take their average is saved as the voiceprint. A separate test
 * records a short clip and scores it against the saved voiceprint. The speaker model is loaded on
 * first use, after any missing models are downloaded, and is disposed when the window closes. The
 * busy flag keeps recording, testing and closing from overlapping.
 */
using System.Windows;
using System.Windows.Controls;

using MicPen.Audio;
using MicPen.Core;

namespace MicPen.UI;

/// <summary>自分の声の登録。決まった文を数回読み上げてもらい、その平均を自分の声として保存する。</summary>
public partial class VoiceEnrollWindow : Window
{
    /// <summary>声の登録で録る長さ（秒）。</summary>
    private const int RecordSeconds = 5;

    /// <summary>「試しに話す」の録音（秒）。</summary>
    private const int TestSeconds = 3;

    /// <summary>読み上げてもらう短い文。</summary>
    private static readonly string[] Sentences =
    {
        "今日は天気がいいので、午後から少し散歩に出かけようと思います。",
        "会議の資料は、明日の朝までに共有フォルダに入れておいてください。",
        "新しいプロジェクトについて、来週みんなで集まって相談しましょう。"
    };

    private readonly AppController controller;
    /// <summary>
    /// Created on first use by EnsureVerifierAsync and reused until the window closes.
    /// </summary>
    private SpeakerVerifier? verifier;
    /// <summary>
    /// embeddings and speechLevels grow together, one entry per accepted take, and their count is
    /// also the index of the next sentence.
    /// </summary>
    private readonly List<float[]> embeddings = new();
    private readonly List<float> speechLevels = new();
    private bool busy;

    internal VoiceEnrollWindow(AppController controller)
    {
        this.controller = controller;
        InitializeComponent();
        Icon = IconFactory.Render(64, IconFactory.IdleColor);

        RecordButton.Click += async (_, _) => await RecordAsync();
        TestButton.Click += async (_, _) => await TestAsync();
        CloseButton.Click += (_, _) => Close();
        // Testing needs a voiceprint that matches the current models, so without one the button
        // starts disabled.
        TestButton.IsEnabled = controller.HasCurrentVoiceprint;

        ShowStep();
    }

    /// <summary>新しい声を登録したとき true。</summary>
    public bool Changed { get; private set; }

    private void ShowStep()
    {
        var done = embeddings.Count;
        StepText.Text = $"{done + 1} / {Sentences.Length} 回目";
        // After two accepted takes, for example, this shows "3 / 3" and the third sentence. The
        // lists are cleared once they reach the sentence count, so the index stays in range.
        SentenceText.Text = Sentences[done];
    }

    private async Task<SpeakerVerifier?> EnsureVerifierAsync()
    {
        if (verifier is not null) return verifier;
        if (!StandbyModels.AllDownloaded)
        {
            var mb = StandbyModels.MissingMegabytes;
            EnrollStatus.Show(StatusKind.Busy, $"声の判定に使うモデル（約 {mb}MB）をダウンロードしています…");
            try
            {
                // Progress posts back to the UI thread it was created on, so the status can be
                // updated directly.
                var progress = new Progress<double>(p => EnrollStatus.Show(StatusKind.Busy, $"声の判定に使うモデル（約 {mb}MB）をダウンロードしています… {p:P0}"));
                await StandbyModels.DownloadMissingAsync(controller.DownloadHttp, progress, CancellationToken.None);
            }
            catch (Exception e)
            {
                Log.Error("声の判定に使うモデルをダウンロードできませんでした", e);
                EnrollStatus.Show(StatusKind.Error, "モデルをダウンロードできませんでした。（" + e.Message + "）");
                return null;
            }
        }
        try
        {
            // Loading runs on a worker thread to keep the window responsive. If it fails, verifier
            // stays null, so the next click tries again.
            verifier = await Task.Run(() => new SpeakerVerifier(StandbyModels.Speaker.FilePath));
        }
        catch (Exception e)
        {
            Log.Error("声の判定に使うモデルを読み込めませんでした", e);
            EnrollStatus.Show(StatusKind.Error, "モデルを読み込めませんでした。（" + e.Message + "）");
        }
        return verifier;
    }

    private async Task<AudioClip?> CaptureAsync(int seconds, TextBlock countdown)
    {
        using var recorder = new AudioRecorder();
        // BeginInvoke queues the meter update on the window's dispatcher.
        recorder.LevelChanged += rms => Dispatcher.BeginInvoke(() =>
        {
            // 約 −60dB〜−10dB を 0〜1 に広げて見やすくする。
            var db = 20.0 * Math.Log10(Math.Max(rms, 1e-5));
            // For example, rms 0.01 gives −40 dB and a bar value of 0.4. Anything below 1e-5 is
            // treated as −100 dB and clamps to 0.
            LevelBar.Value = Math.Clamp((db + 60.0) / 50.0, 0, 1);
        });
        // 声の大きさを補正しながら録る。
        try
        {
            recorder.Start(controller.Settings.MicrophoneName, normalizeGain: true);
        }
        catch (Exception e)
        {
            Log.Error("声の登録で録音を始められませんでした", e);
            EnrollStatus.Show(StatusKind.Error, "マイクを使えませんでした。マイクがつながっているか確認してください。");
            return null;
        }
        // One-second delays pace the countdown, so RecordSeconds 5 shows 5 down to 1 before
        // recording stops.
        for (var left = seconds; left > 0; left--)
        {
            countdown.Text = $"● 録音中… あと {left} 秒";
            await Task.Delay(1000);
        }
        countdown.Text = "";
        LevelBar.Value = 0;
        var clip = await recorder.StopAsync();
        // A clip that seems silent is returned as null, the same as when recording fails to start.
        return clip.IsProbablySilent() ? null : clip;
    }

    /// <summary>
    /// Runs on a worker thread. The embedding is null when too little speech remains after
    /// trimming, but the speech level is still returned.
    /// </summary>
    private static async Task<(float[]? Embedding, float SpeechRms)> ExtractAsync(SpeakerVerifier speaker, AudioClip clip) =>
        await Task.Run(() =>
        {
            // 判定モデルに入れる前に無音を切り、話した部分の声の大きさ（RMS）も測る。
            var speech = SpeakerVerifier.ExtractSpeech(clip.Samples, StandbyModels.Voice.FilePath, out var rms);
            return (speech is null ? null : speaker.EmbedSpeech(speech), rms);
        });

    private async Task RecordAsync()
    {
        // Re-entry is ignored while a take or test is running. The finally block re-enables the
        // buttons on every exit, including early returns.
        if (busy) return;
        busy = true;
        RecordButton.IsEnabled = false;
        TestButton.IsEnabled = false;
        try
        {
            var speaker = await EnsureVerifierAsync();
            if (speaker is null) return;
            EnrollStatus.Clear();
            var clip = await CaptureAsync(RecordSeconds, CountdownText);
            if (clip is null)
            {
                EnrollStatus.Show(StatusKind.Warning, "声が聞き取れませんでした。マイクに向かって、もう一度読み上げてください。");
                return;
            }
            var (embedding, rms) = await ExtractAsync(speaker, clip);
            if (embedding is null)
            {
                EnrollStatus.Show(StatusKind.Warning, "声が短くて登録できませんでした。文をはっきり読み上げてください。");
                return;
            }
            embeddings.Add(embedding);
            speechLevels.Add(rms);
            // Until every sentence has a take, only the step advances and nothing is saved.
            if (embeddings.Count < Sentences.Length)
            {
                EnrollStatus.Show(StatusKind.Success, $"{embeddings.Count} 回目を録りました。次の文を読み上げてください。");
                ShowStep();
                return;
            }
            var average = SpeakerVerifier.Average(embeddings);
            // 平均の声の大きさ（RMS）も記録し、3 回の声のそろい具合も測る。
            var spread = embeddings.Min(e => SpeakerVerifier.Similarity(e, average));
            // Saves the average together with the individual takes, their mean speech level and
            // the take count.
            controller.Voiceprints.Save(
                new Voiceprint(StandbyModels.VoiceprintModelId, average, DateTimeOffset.Now, embeddings.ToArray(), speechLevels.Average(), embeddings.Count),
                "自分の声を登録しました");
            Changed = true;
            Log.Info($"自分の声を登録（3 回の声のそろい具合 {spread:0.00}、声の大きさ RMS {speechLevels.Average():0.0000}）");
            if (spread < 0.75f)
                EnrollStatus.Show(StatusKind.Warning, $"登録しました。ただ、3 回の声の特徴が少しばらついています（{spread:0.00}）。うまく反応しないときは、静かな場所で録り直してください。");
            else
                EnrollStatus.Show(StatusKind.Success, "登録しました。「試しに話す」で確かめられます。");
            // Clearing the lists means that recording again starts a new round from the first
            // sentence.
            embeddings.Clear();
            speechLevels.Clear();
            ShowStep();
        }
        finally
        {
            busy = false;
            RecordButton.IsEnabled = true;
            // Re-checked here so the test button becomes available right after a voiceprint is
            // saved.
            TestButton.IsEnabled = controller.HasCurrentVoiceprint;
        }
    }

    private async Task TestAsync()
    {
        // The test does nothing while busy, when no voiceprint is saved, or when the saved one
        // does not match the current models.
        if (busy || controller.Voiceprints.Load() is not { } voiceprint || !StandbyModels.IsCurrent(voiceprint)) return;
        busy = true;
        RecordButton.IsEnabled = false;
        TestButton.IsEnabled = false;
        try
        {
            var speaker = await EnsureVerifierAsync();
            if (speaker is null) return;
            TestStatus.Clear();
            var clip = await CaptureAsync(TestSeconds, TestCountdownText);
            if (clip is null)
            {
                TestStatus.Show(StatusKind.Warning, "声が聞き取れませんでした。");
                return;
            }
            var (embedding, _) = await ExtractAsync(speaker, clip);
            if (embedding is null)
            {
                TestStatus.Show(StatusKind.Warning, "声が短くて判定できませんでした。もう少し長く話してください。");
                return;
            }
            var score = SpeakerVerifier.Score(voiceprint, embedding);
            var threshold = controller.Settings.SpeakerThreshold;
            Log.Info($"声の登録のテスト: 似ている度合い {score:0.00}（境目 {threshold:0.00}、覚えた声 {voiceprint.LearnedCount} 件）");
            // A score equal to the threshold counts as a match. With a threshold of 0.60, a score
            // of 0.68 shows success and 0.55 shows an error.
            TestStatus.Show(score >= threshold ? StatusKind.Success : StatusKind.Error,
                score >= threshold
                    ? $"登録した声と判定しました（似ている度合い {score:0.00}、反応する目安 {threshold:0.00} 以上）"
                    : $"登録した声とは違うと判定しました（似ている度合い {score:0.00}、反応する目安 {threshold:0.00} 以上）");
        }
        finally
        {
            busy = false;
            RecordButton.IsEnabled = true;
            TestButton.IsEnabled = controller.HasCurrentVoiceprint;
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Closing is refused while busy, so OnClosed does not dispose the verifier while a take,
        // test or model load still uses it.
        if (busy) e.Cancel = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        verifier?.Dispose();
    }
}
