/*
 * Holds user settings that are saved as JSON, together with fixed option tables and derived
 * read-only views. The derived views are marked JsonIgnore so they are not written out. When a
 * stored value is unknown they fall back to defaults, so an edited or older file still yields
 * usable values. Clone hands the copy to SettingsStore.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MicPen.Hotkeys;

namespace MicPen.Core;

public sealed record VoiceKey(string Phrase, string Keys);

public sealed class VoiceSnippet
{
    public string Phrase { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class AppSettings
{
    public static readonly IReadOnlyList<(int Level, string Description)> VoiceSensitivityLevels =
    [
        (1, "とても厳しい"),
        (2, "厳しい"),
        (3, "ふつう（おすすめ）"),
        (4, "ゆるい"),
        (5, "とてもゆるい"),
    ];

    public const int DefaultVoiceSensitivity = 3;

    public static readonly IReadOnlyList<(string Name, int VirtualKey)> TalkKeys =
    [
        ("Ctrl", TalkKeyGate.AnyCtrl),
        ("Shift", TalkKeyGate.AnyShift),
        ("Alt", TalkKeyGate.AnyAlt),
    ];

    public const string DefaultTalkKey = "Ctrl";

    // 選んだものが確認できる長さに収める
    public const int MaxJobLength = 30;
    public const int MaxJobs = 8;

    public const int MaxSnippets = 10;

    /// <summary>
    /// 自分で足した語と今の職業の語をつないで、上限まで渡す
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> Keywords
    {
        get
        {
            // User vocabulary comes first, then the current job's words; duplicates are removed
            // case-sensitively and the result is capped at 100, so job words are the first to drop
            // when the user list is long.
            return [.. Vocabulary.Concat(JobWords.TryGetValue(CurrentJob, out var words) ? words : new List<string>()).Distinct(StringComparer.Ordinal).Take(MaxVocabulary)];
        }
    }

    public const string NoJobName = "見習い";
    public const string NoStyleName = "ふつう";
    public static readonly string[] Styles = ["戦士", "僧侶", "魔法使い", "秀才", "勇者", "遊び人", "オタク", "ギャル", "英語"];
    public static readonly string[] Translations = ["英語"];

    /// <summary>
    /// Written only when it is non-null, so a file without this field stays without it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ServerUrl { get; set; }

    public const int MaxVocabulary = 100;

    public List<string> Vocabulary { get; set; } = [];

    public const int MaxWordLength = 40;

    public static List<string> ParseVocabulary(string text)
    {
        // Example: lines "  foo ", "Foo", "" and "bar" give foo and bar; lines are trimmed, empty
        // or over-40-character words dropped, case-insensitive duplicates keep the first, and at
        // most 100 are kept.
        return text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(word => word.Length is > 0 and <= MaxWordLength)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxVocabulary)
            .ToList();
    }

    public int VoiceSensitivity { get; set; } = DefaultVoiceSensitivity;

    public string? LoginEmail { get; set; }

    public string? AdminNotifyUrl { get; set; }

    public bool HoldToTalk { get; set; }

    [JsonIgnore]
    public string TalkKeyName => TalkKeys.Any(k => k.Name == TalkKey) ? TalkKey : DefaultTalkKey;

    [JsonIgnore]
    public int TalkKeyCode => HoldToTalk ? (TalkKeys.FirstOrDefault(k => k.Name == TalkKey).VirtualKey is var vk and > 0 ? vk : TalkKeys[0].VirtualKey) : 0;

    public string TalkKey { get; set; } = DefaultTalkKey;

    public double? ButtonLeft { get; set; }
    public double? ButtonTop { get; set; }

    public string EnterPhrase { get; set; } = "エンター(キー)(を)押して、エンター(キー)プッシュ";

    public string? MicrophoneName { get; set; }

    /// <summary>端末を見分ける番号</summary>
    public string? DeviceId { get; set; }

    /// <summary>ログインで受け取ったセッショントークン。DPAPIで暗号化して保存する</summary>
    public string? LoginTokenProtected { get; set; }

    [JsonIgnore]
    public IReadOnlyList<VoiceKey> VoiceKeys => [new(EnterPhrase, "Enter")];

    public DateTimeOffset? SnippetsUpdatedAt { get; set; }

    public DateTimeOffset? LearningResetAt { get; set; }

    public bool UncheckedHintsRemoved { get; set; }
    public Dictionary<string, DateTimeOffset> VocabularyAddedAt { get; set; } = [];
    public Dictionary<string, DateTimeOffset> VocabularyRemovedAt { get; set; } = [];
    public DateTimeOffset? EnterPhraseUpdatedAt { get; set; }

    public bool FindMisheard { get; set; } = true;

    public Dictionary<string, List<string>> JobWords { get; set; } = [];
    public List<string> RecentJobs { get; set; } = [];
    public List<VoiceSnippet> Snippets { get; set; } = [];

    public string? Job { get; set; }
    public DateTimeOffset? JobUpdatedAt { get; set; }
    public string? Style { get; set; }

    public static bool IsTranslation(string? style) => Translations.Contains(style);

    [JsonIgnore]
    public string CurrentStyle => Style is { } s && Styles.Contains(s) ? s : "";

    [JsonIgnore]
    public string CurrentJob => Job?.Trim() ?? "";

    /// <summary>
    /// Higher sensitivity lowers the threshold in steps of 0.05, from 0.6 at level 1 to 0.4 at
    /// level 5; level 3 and any out-of-range level give 0.5.
    /// </summary>
    public static float ThresholdOf(int sensitivity) => sensitivity switch
    {
        1 => 0.6f,
        2 => 0.55f,
        4 => 0.45f,
        5 => 0.4f,
        _ => 0.5f,
    };

    [JsonIgnore]
    public float SpeakerThreshold => ThresholdOf(VoiceSensitivity);

    public AppSettings Clone() => SettingsStore.Clone(this);
}
