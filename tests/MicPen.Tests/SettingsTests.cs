/*
 * Checks settings persistence and logging. Each test instance points the static AppPaths.LogsDir
 * at a fresh temporary folder; disposal restores the old value and deletes the folder.
 */
using System.IO;
using System.Text.Json;
using MicPen.Core;
using Xunit;

namespace MicPen.Tests;

/// <summary>
/// Tests in the same xUnit collection run one after another, which matters because AppPaths.LogsDir
/// is static.
/// </summary>
[Collection("AppPaths")]
public sealed class SettingsTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "micpen-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured by the field initializer before the constructor redirects it, so Dispose can
    /// restore it.
    /// </summary>
    private readonly string logsDir = AppPaths.LogsDir;

    public SettingsTests()
    {
        AppPaths.LogsDir = dir;
    }

    public void Dispose()
    {
        AppPaths.LogsDir = logsDir;
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Fills many fields, including nested lists, dictionaries and a snippet object, so a property
    /// lost in the round trip or shared by Clone shows up.
    /// </summary>
    private static AppSettings Sample() => new()
    {
        ServerUrl = "http://127.0.0.1:5000",
        Vocabulary = ["議事録", "リスケ"],
        VoiceSensitivity = 4,
        LoginEmail = "a@example.com",
        HoldToTalk = true,
        TalkKey = "Shift",
        ButtonLeft = 120.5,
        EnterPhrase = "エンター",
        LoginTokenProtected = "c2VjcmV0",
        SnippetsUpdatedAt = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(9)),
        VocabularyAddedAt = new() { ["議事録"] = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero) },
        FindMisheard = false,
        JobWords = new() { ["看護師"] = ["バイタル"] },
        RecentJobs = ["看護師"],
        Snippets = [new VoiceSnippet { Phrase = "住所", Text = "東京都" }],
        Job = "看護師",
        Style = "ギャル",
    };

    [Fact]
    public void SavedSettingsLoadBackAndClonesAreSeparate()
    {
        var path = Path.Combine(dir, "settings.json");
        var saved = Sample();
        SettingsStore.Save(saved, path);
        var loaded = SettingsStore.Load(path);
        // Comparing the serialized JSON checks every serialized property's value rather than
        // object identity.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));

        // Each nested collection and the snippet of the copy is changed. Loaded still matching
        // saved shows Clone copies them instead of sharing them.
        var copy = loaded.Clone();
        copy.Vocabulary.Add("見積もり");
        copy.JobWords["看護師"].Add("申し送り");
        copy.Snippets[0].Text = "大阪府";
        copy.VocabularyAddedAt.Clear();
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
    }

    /// <summary>
    /// No file, truncated JSON and the JSON literal null must each load as a default AppSettings.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"VoiceSensitivity\": 5, ")]
    [InlineData("null")]
    public void MissingOrBrokenFileLoadsDefaults(string? content)
    {
        var path = Path.Combine(dir, "settings.json");
        // In the null case the folder is never created, so Load also faces a missing directory.
        if (content is not null)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, content);
        }

        var loaded = SettingsStore.Load(path);
        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void LogLinesReachTheLogFile()
    {
        Log.Info("記録のテスト");
        Log.Error("失敗のテスト", new InvalidOperationException("中身の例外"));
        // Logs land in the redirected folder. Every .log file there is read, and the inner
        // exception's message must appear beside the error line.
        var text = string.Concat(Directory.GetFiles(dir, "*.log").Select(File.ReadAllText));
        Assert.Contains("記録のテスト", text);
        Assert.Contains("失敗のテスト", text);
        Assert.Contains("中身の例外", text);
    }
}
