/*
 * Drives StandbyListener with simple lambdas. A buffer counts as voice when its first sample is
 * non-zero, and the score of all-Own speech is 1 and of all-Other speech is 0, against a threshold
 * of 0.5. Feed pushes 50 ms buffers through Process, and the collected events show what is
 * accepted, forwarded, rejected or cut. A last test serves a model file from a local HttpListener
 * to check that StandbyModels keeps a download only when its SHA-256 matches.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using MicPen.Audio;
using Xunit;

namespace MicPen.Tests;

public sealed class StandbyTests
{
    // 50ms のバッファを、自分の声は Own、ほかの人の声は Other、静けさは 0 で満たして表す
    private const short Own = 1000, Other = -1000;

    private readonly List<short[]> accepted = [];
    private readonly List<short[]> audio = [];
    private readonly List<IgnoreSummary> ignored = [];
    private readonly List<IReadOnlyList<SpeakerCheck>> changes = [];
    private int rejected, ended;
    private readonly StandbyListener listener;

    public StandbyTests()
    {
        // 一致度は、声のうち自分の声の割合
        listener = new StandbyListener(
            samples => samples[0] != 0,
            speech => SpeakerCheck.Of(speech.Count(s => s == Own) / (float)Math.Max(1, speech.Count(s => s != 0)), [1f]),
            threshold: 0.5f);
        listener.Accepted += (buffers, _) => accepted.AddRange(buffers);
        listener.Audio += audio.Add;
        listener.Ended += () => ended++;
        listener.Rejected += _ => rejected++;
        listener.IgnoreEnded += ignored.Add;
        listener.VoiceChanged += changes.Add;
    }

    private void Feed(short value, int ms)
    {
        // Pushes ms / 50 buffers of 800 samples each, 16 samples per millisecond; 500 ms is ten
        // buffers, and any remainder below 50 ms is dropped.
        for (var i = 0; i < ms / 50; i++) listener.Process(Enumerable.Repeat(value, 800).ToArray());
    }

    [Fact]
    public void OwnVoiceIsAcceptedAndAllOfItHandedOn()
    {
        Feed(0, 500);
        Feed(Own, 2000);
        Feed(0, 2500);

        Assert.Equal(1, ended);
        Assert.Equal(StandbyPhase.Waiting, listener.Phase);
        var sent = accepted.Concat(audio).SelectMany(b => b).ToArray();
        // 2000 ms of Own is 32,000 samples, and every one must be handed on through Accepted or
        // Audio.
        Assert.Equal(2000 * 16, sent.Count(s => s == Own));
        Assert.Equal(0, accepted[0][0]); // 話し始める前の音も付けて送る
    }

    [Fact]
    public void AnotherVoiceIsRejectedAndIgnoredUntilSilence()
    {
        Feed(0, 500);
        Feed(Other, 3000);
        Feed(0, 1000);

        // Three seconds of another voice give exactly one rejection, and nothing reaches Accepted
        // or Audio.
        Assert.Equal(1, rejected);
        Assert.Empty(accepted);
        Assert.Empty(audio);
        var summary = Assert.Single(ignored);
        // The ignore period is reported once, after the second of silence, naming why it began and
        // how it ended.
        Assert.Equal((IgnoreReason.NotOwnVoice, IgnoreExit.Silence), (summary.Reason, summary.Exit));
        Assert.True(summary.Checks > 0);

        // 黙ったあとは、次の声を聞く。ほかの人の声は持ち越さない
        Feed(Own, 1500);
        // Own audio after the silence starts a fresh active segment whose lead-in holds no Other
        // samples.
        Assert.Equal(StandbyPhase.Active, listener.Phase);
        Assert.DoesNotContain(accepted.SelectMany(b => b), s => s == Other);
    }

    [Fact]
    public void VoiceThatChangesMidSegmentIsCut()
    {
        Feed(Own, 1000);
        Assert.Equal(StandbyPhase.Active, listener.Phase);
        // Six seconds of the other voice after one second of Own.
        Feed(Other, 6000);

        // One VoiceChanged event carrying two speaker checks.
        Assert.Equal(2, Assert.Single(changes).Count);
        Assert.Equal(1, ended);
        Assert.Equal(StandbyPhase.Ignoring, listener.Phase);
        var sent = audio.Count;
        Feed(Other, 1000);
        // Once ignoring, further Other audio is not forwarded.
        Assert.Equal(sent, audio.Count);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ModelIsDownloadedOnlyWhenItsHashMatches(bool hashMatches)
    {
        var body = RandomNumberGenerator.GetBytes(50_000);
        // Either the body's real lowercase SHA-256 or a hex string that differs from it.
        var sha = hashMatches ? Convert.ToHexStringLower(SHA256.HashData(body)) : new string('0', 64);
        var dir = Directory.CreateTempSubdirectory("micpen-models-").FullName;
        // Picks a free loopback port, then stops the probe so HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Serves one request with the random body and its Content-Length.
        var serving = Task.Run(async () =>
        {
            var context = await server.GetContextAsync().WaitAsync(timeout.Token);
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body, timeout.Token);
            context.Response.Close();
        });
        try
        {
            // Size, hash and download address all describe this body.
            var model = new StandbyModelInfo("voice.onnx", body.Length, sha, [new Uri($"http://127.0.0.1:{port}/voice.onnx")]);
            using var http = new HttpClient();
            // The same model is passed in both lists; progress reports are ignored.
            var download = StandbyModels.DownloadMissingAsync(http, dir, [model], [model], new Progress<double>(), timeout.Token);

            if (hashMatches)
            {
                await download;
                Assert.Equal(body, File.ReadAllBytes(Path.Combine(dir, model.StoredName)));
            }
            else
            {
                await Assert.ThrowsAsync<InvalidDataException>(() => download);
                // A mismatching download leaves no file behind, not even a partial one.
                Assert.Empty(Directory.GetFiles(dir));
            }
            // Awaiting the server surfaces any error it hit.
            await serving;
        }
        finally
        {
            server.Stop();
            // Removes the temporary model folder however the test ends.
            Directory.Delete(dir, true);
        }
    }
}
