/*
 * Captures a microphone through WASAPI shared mode as 16 kHz mono 16-bit and regroups the incoming
 * bytes into 800-sample buffers. Each buffer can have its gain raised, is kept for StopAsync up to
 * five minutes, and is raised through the sample and level events. Start releases any previous
 * capture, picks the named or default device and resets the buffered state. StopAsync waits for
 * the capture to be disposed before assembling the clip. OnData and Deliver run on the capture
 * thread, and gate guards the queue and pending buffer that StopAsync also reads.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace MicPen.Audio;

/// <summary>
/// マイクから録る。共有モードで開くので、待機で録っているあいだにも、もう 1 つ開ける。
/// 音は 16kHz モノラル 16bit にそろえ (変換は Windows の音声エンジンに任せる)、
/// 50ms (800 サンプル) ずつ渡す。音と大きさのイベントは録音のスレッドで呼ばれる。
/// </summary>
public sealed class AudioRecorder : IDisposable
{
    private const int SampleRate = 16000;
    private const int BufferSamples = 800;

    /// <summary>
    /// <see cref="StopAsync"/> で返す音の上限。待機は何時間も録り続けて音を捨てるので、
    /// これより古い音は捨てる。
    /// </summary>
    private const int MaxClipSamples = SampleRate * 60 * 5;

    // 声の大きさの補正。VoiceActivity と同じく、直近の一番大きい音を目標まで上げる。
    private const float TargetPeakRms = 0.03f;
    /// <summary>
    /// There are 60 buffers of 50 ms each, so the peak is taken over roughly the last 3 seconds.
    /// </summary>
    private const int PeakWindowBuffers = 60;
    /// <summary>
    /// 直近にこれより大きい音がなければ上げない。静けさの雑音まで持ち上げると、
    /// 騒音の床について行く区切りの検出 (PauseDetector) が、静けさを声と取り違える。
    /// </summary>
    private const float QuietestVoiceRms = 0.0025f;

    private readonly Lock gate = new();
    /// <summary>
    /// Holds full buffers in arrival order; clipSamples keeps their total length so trimming never
    /// has to sum the queue.
    /// </summary>
    private readonly Queue<short[]> clip = new();
    private readonly Queue<float> recentRms = new();
    private WasapiRecorder? capture;
    private MMDevice? device;
    /// <summary>
    /// The buffer being filled; only the first pendingCount samples are valid. Deliver swaps in a
    /// fresh array, so this class never writes a handed-out buffer again.
    /// </summary>
    private short[] pending = new short[BufferSamples];
    private int pendingCount;
    private int clipSamples;
    private bool normalizeGain;
    /// <summary>
    /// Volatile because OnStopped reads it on the capture thread while Start, StopAsync and Release
    /// set it elsewhere.
    /// </summary>
    private volatile bool recording;
    private long lastDataTick;

    public event Action<float>? LevelChanged;

    public event SamplesHandler? SamplesAvailable;

    /// <summary>録音がひとりでに止まった (マイクが抜かれたなど)。</summary>
    public event Action<Exception?>? Failed;

    public bool IsRecording => recording;

    public string? DeviceName { get; private set; }

    /// <summary>設定のマイクが見つからず、既定のマイクで録っているとき、その設定のマイクの名前。</summary>
    public string? MissingMicrophone { get; private set; }

    /// <summary>最後に音が届いた時刻 (Environment.TickCount64)。Start で今にする。</summary>
    public long LastDataTick => Interlocked.Read(ref lastDataTick);

    public static IEnumerable<MicrophoneInfo> ListMicrophones()
    {
        using var devices = new MMDeviceEnumerator();
        using var endpoints = devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        var microphones = new List<MicrophoneInfo>();
        foreach (var endpoint in endpoints)
        {
            // Each endpoint is disposed as soon as its name is copied, so only names leave this
            // method.
            using (endpoint) microphones.Add(new MicrophoneInfo(endpoint.FriendlyName));
        }
        return microphones;
    }

    /// <summary>使えるマイクから名前で探す。null か、見つからなければ null。</summary>
    internal static MMDevice? FindMicrophone(MMDeviceEnumerator devices, string? name)
    {
        if (name is null) return null;
        using var endpoints = devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        foreach (var endpoint in endpoints)
        {
            // The first matching endpoint is returned undisposed and the caller owns it; endpoints
            // that don't match are disposed here.
            if (endpoint.FriendlyName == name) return endpoint;
            endpoint.Dispose();
        }
        return null;
    }

    /// <summary>
    /// 録り始める。<paramref name="microphoneName"/> が null なら Windows の既定のマイク。
    /// 名前のマイクが見つからなければ既定のマイクで録り、<see cref="MissingMicrophone"/> に名前を残す。
    /// マイクを開けなければ投げる。
    /// </summary>
    public void Start(string? microphoneName, bool normalizeGain)
    {
        // Releasing first means a second Start without StopAsync does not leave the previous
        // capture and device open.
        Release();
        MissingMicrophone = null;
        using (var devices = new MMDeviceEnumerator())
        {
            device = FindMicrophone(devices, microphoneName);
            // When microphoneName is null, the fallback still sets MissingMicrophone to null, so
            // it only ever names a microphone that was actually asked for.
            if (device is null && devices.TryGetDefaultAudioEndpoint(DataFlow.Capture, Role.Console, out var fallback))
            {
                device = fallback;
                MissingMicrophone = microphoneName;
            }
        }
        if (device is null) throw new InvalidOperationException("使えるマイクが見つかりません");

        // Clears whatever a previous session left, so the new clip starts empty. A fresh pending
        // array replaces the old one, which may already have been handed out.
        lock (gate)
        {
            clip.Clear();
            clipSamples = 0;
            recentRms.Clear();
            pending = new short[BufferSamples];
            pendingCount = 0;
        }
        this.normalizeGain = normalizeGain;
        DeviceName = device.FriendlyName;
        // Sets the tick to now so a caller reading LastDataTick before the first data arrives
        // doesn't see an old time.
        Interlocked.Exchange(ref lastDataTick, Environment.TickCount64);
        try
        {
            // 共有モードで、音声エンジンに 16kHz モノラル 16bit へ変換させる
            var opened = new WasapiRecorderBuilder()
                .WithDevice(device)
                .WithSharedMode()
                .WithFormat(new WaveFormat(SampleRate, 16, 1))
                .Build();
            capture = opened;
            // The handlers capture opened so OnStopped can tell this capture's stop from the stop
            // of an earlier one.
            opened.DataAvailable += (buffer, _, _, _) => OnData(buffer);
            opened.RecordingStopped += (_, e) => OnStopped(opened, e.Exception);
            // recording is set before StartRecording so a stop that happens right away is reported
            // through Failed instead of ignored.
            recording = true;
            opened.StartRecording();
        }
        catch
        {
            // On failure the device and any half-built capture are released before rethrowing,
            // leaving the recorder not recording.
            Release();
            throw;
        }
    }

    /// <summary>録るのをやめ、Start から録った音を返す (長すぎる分は古いほうを捨てている)。</summary>
    public async Task<AudioClip> StopAsync()
    {
        // recording and capture are cleared before disposing, so OnStopped ignores the stop that
        // this call causes.
        recording = false;
        var stopping = capture;
        var stoppingDevice = device;
        capture = null;
        device = null;
        if (stopping is not null)
        {
            // 録音のスレッドが終わるのを待つ。終われば、もう音は来ない。
            await Task.Run(stopping.Dispose);
        }
        stoppingDevice?.Dispose();
        lock (gate)
        {
            // The total is the queued full buffers plus the partly filled one. For example, 3
            // buffers and 250 pending give 2650 samples; the partial buffer was never sent to the
            // events.
            var samples = new short[clipSamples + pendingCount];
            var offset = 0;
            foreach (var buffer in clip)
            {
                buffer.CopyTo(samples, offset);
                offset += buffer.Length;
            }
            pending.AsSpan(0, pendingCount).CopyTo(samples.AsSpan(offset));
            clip.Clear();
            clipSamples = 0;
            pendingCount = 0;
            return new AudioClip(samples);
        }
    }

    private void OnData(ReadOnlySpan<byte> bytes)
    {
        Interlocked.Exchange(ref lastDataTick, Environment.TickCount64);
        // Reinterprets the bytes as samples, which relies on the 16-bit format requested in Start.
        var samples = MemoryMarshal.Cast<byte, short>(bytes);
        while (!samples.IsEmpty)
        {
            // Copies only what fits. With pendingCount at 700 and 300 samples incoming, 100 fill
            // the buffer and are delivered, then the remaining 200 start the next one.
            var count = Math.Min(BufferSamples - pendingCount, samples.Length);
            samples[..count].CopyTo(pending.AsSpan(pendingCount));
            pendingCount += count;
            samples = samples[count..];
            if (pendingCount == BufferSamples) Deliver();
        }
    }

    private void Deliver()
    {
        var buffer = pending;
        lock (gate)
        {
            pending = new short[BufferSamples];
            pendingCount = 0;
            // Gain is applied before enqueuing, so the clip and the events see the same amplified
            // samples.
            if (normalizeGain) Amplify(buffer);
            clip.Enqueue(buffer);
            clipSamples += buffer.Length;
            while (clipSamples > MaxClipSamples) clipSamples -= clip.Dequeue().Length;
        }
        // Events are raised outside the lock so slow handlers don't hold up StopAsync.
        SamplesAvailable?.Invoke(buffer);
        LevelChanged?.Invoke(AudioClip.Rms(buffer));
    }

    private void Amplify(short[] buffer)
    {
        // The gain is based on the loudest of the last 60 buffers, including this one. A peak of
        // 0.01 gives gain 3, bringing it to 0.03. A peak of 0.03 or more gives 1 and is skipped,
        // and samples are clamped so loud ones saturate instead of wrapping.
        recentRms.Enqueue(AudioClip.Rms(buffer));
        if (recentRms.Count > PeakWindowBuffers) recentRms.Dequeue();
        var peak = recentRms.Max();
        if (peak < QuietestVoiceRms) return;
        var gain = Math.Max(1f, TargetPeakRms / peak);
        if (gain == 1f) return;
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = (short)Math.Clamp(buffer[i] * gain, short.MinValue, short.MaxValue);
    }

    private void OnStopped(WasapiRecorder stopped, Exception? error)
    {
        // StopAsync で止めたときや、前の録音の知らせは無視する
        if (stopped != capture || !recording) return;
        recording = false;
        Failed?.Invoke(error);
    }

    private void Release()
    {
        // recording is cleared first so the stop caused by disposing is not reported as Failed.
        recording = false;
        capture?.Dispose();
        capture = null;
        device?.Dispose();
        device = null;
    }

    public void Dispose() => Release();
}
