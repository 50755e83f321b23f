/*
 * Keeps one user's practice record and stores all of it encrypted with the Windows data-protection
 * API for the current user. Experience is kept in an overall pool plus pools per job and per
 * style, and each is added to the values received from other devices. Transcribed texts pile up
 * through RememberText; TextsToCheck releases a recent batch once enough have built up and enough
 * time has passed. AddEvidence turns the check results into per-string statistics and promotes
 * confirmed words. NextRound and Record drive practice rounds, and every mutating call ends with a
 * full save.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MicPen.Core;

/// <summary>発声練習の経験値とレベル、聞き違いの確認から得た確定語を管理する。
/// 記録は暗号化したうえでファイルへ保存する。</summary>
public sealed class PracticeBook
{
    /// <summary>
    /// Only the newest 300 transcribed texts are kept; older ones are dropped from the front.
    /// </summary>
    public const int MaxTexts = 300;
    public const int RoundSize = 10;
    public const int MasteredHits = 3;
    public const int HitExp = 3;
    public const int AdoptExp = 5;
    /// <summary>
    /// A word is promoted only when the Wilson lower bound of its share reaches this value; with a
    /// perfect record that needs at least 22 sightings, since 22/(22+1.96²) is about 0.851.
    /// </summary>
    public const double CertainLowerBound = 0.85;
    public const int MinCases = 10;
    public const double HarmRate = 0.05;
    public const int WordExp = 1;
    public const int VoiceExp = 2;
    public const int MaxLevel = 1000;
    public const int RecentChecks = 3;
    public const double TipMisheardRate = 8d;
    public const int CheckAfterTexts = 10;
    public const int MaxCheckTexts = 60;
    public const int MaxHeard = 500;
    public const int MaxConfirmed = 200;
    public const int StyleExp = 3;

    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect, so it must stay unchanged or existing
    /// files can no longer be read.
    /// </summary>
    private static readonly byte[] Entropy = "MicPen.Practice.v1"u8.ToArray();

    /// <summary>
    /// Last-resort practice words; IsCertain also treats them as certain.
    /// </summary>
    internal static readonly string[] Basics =
    [
        "議事録", "見積もり", "打ち合わせ", "スケジュール", "リスケ", "エビデンス", "アジェンダ", "請求書",
        "納品", "プロジェクト", "ミーティング", "フィードバック", "資料", "共有", "確認", "お疲れさまです",
    ];

    /// <summary>
    /// Picked by the word's try count modulo 3, so the prompt changes with each attempt.
    /// </summary>
    private static readonly string[] Templates = ["{0}", "{0}です", "{0}について話します"];

    private readonly string? path;
    private readonly Func<DateTimeOffset> now;
    private PracticeData data;

    /// <summary>経験値を積む先の仕事。空なら全体の経験値に積む。</summary>
    public string CurrentJob { get; set; } = "";

    public PracticeBook(string? path, PracticeData? data = null, Func<DateTimeOffset>? clock = null)
    {
        this.path = path;
        now = clock ?? (() => DateTimeOffset.Now);
        // Explicit data wins over the file, and the file wins over an empty record.
        this.data = data ?? Load(path) ?? new PracticeData();
    }

    /// <summary>既定の台帳。<c>AppPaths.RoamingDir</c> の practice.dat。</summary>
    public PracticeBook()
        : this(path: Path.Combine(AppPaths.RoamingDir, "practice.dat")) { }

    /// <summary>今の仕事の経験値。この端末で積んだ分と、ほかの端末から届いた分の合計。</summary>
    public int Exp => ExpOf(CurrentJob);

    /// <summary>
    /// An empty job means the overall pool. For example, own Exp 40 plus other devices at 10 and 5
    /// gives 55.
    /// </summary>
    public int ExpOf(string job)
    {
        if (job.Length != 0)
            return data.JobExp.GetValueOrDefault(job)
                + (data.OtherJobExp.TryGetValue(job, out var others) ? others.Values.Sum() : 0);
        return data.Exp + data.OtherExp.Values.Sum();
    }

    public int LevelOfJob(string job) => LevelOf(ExpOf(job));

    /// <summary>経験値のある仕事の一覧。</summary>
    public IReadOnlyList<string> Jobs =>
    [
        .. data.JobExp.Where(p => p.Value > 0).Select(p => p.Key)
            .Union(data.OtherJobExp.Where(p => p.Value.Values.Sum() > 0).Select(p => p.Key), StringComparer.Ordinal),
    ];

    public int StyleExpOf(string style) =>
        data.StyleExp.GetValueOrDefault(style)
        + (data.OtherStyleExp.TryGetValue(style, out var others) ? others.Values.Sum() : 0);

    public int LevelOfStyle(string style) => LevelOf(StyleExpOf(style));

    public void StyleUsed(string style)
    {
        if (style.Length == 0)
            return;
        // Style experience ignores CurrentJob and always adds StyleExp (3).
        data.StyleExp[style] = data.StyleExp.GetValueOrDefault(style) + StyleExp;
        Save();
    }

    /// <summary>
    /// Does not save; every caller saves after it.
    /// </summary>
    private void Gain(int exp)
    {
        if (exp <= 0)
            return;
        if (CurrentJob.Length == 0)
        {
            data.Exp += exp;
            return;
        }
        data.JobExp[CurrentJob] = data.JobExp.GetValueOrDefault(CurrentJob) + exp;
    }

    public int Level => LevelOf(Exp);

    /// <summary>
    /// With Exp 20 at level 1, the floor is 0 and level 2 needs 31, so this gives (1, 20, 31). At
    /// the cap both progress values are 0.
    /// </summary>
    public LevelState State
    {
        get
        {
            var level = Level;
            if (level >= MaxLevel)
                return new LevelState(MaxLevel, 0, 0);
            var floor = ExpForLevel(level);
            return new LevelState(level, Exp - floor, ExpForLevel(level + 1) - floor);
        }
    }

    /// <summary>直近の確認で見つかった聞き違いの割合（%）。確認がまだ少ないときはnull。</summary>
    public double? RecentMisheardRate
    {
        get
        {
            // Needs three full checks. Found 2, 1 and 0 over 10 sentences each gives 3*100/30 =
            // 10%, which is above TipMisheardRate.
            var recent = data.Checks.TakeLast(RecentChecks).ToList();
            var sentences = recent.Sum(c => c.Sentences);
            if (recent.Count < RecentChecks || sentences == 0)
                return null;
            return recent.Sum(c => c.Found) * 100d / sentences;
        }
    }

    public string? SpeakingTip =>
        RecentMisheardRate is > TipMisheardRate
            ? "最近、聞き違いが少し多めです。文の区切りで一息つくと、聞き取りやすくなります。"
            : null;

    public int MasteredCount => data.Words.Count(IsMastered);

    /// <summary>
    /// The arithmetic is done in long and then divided as integers: level 2 is 312/10 = 31, level 3
    /// is 636/10 = 63, and level 1000 is 629370, which still fits in an int.
    /// </summary>
    public static int ExpForLevel(int level) =>
        (int)((300L * (level - 1) + 6L * level * (level - 1)) / 10L);

    /// <summary>
    /// A linear scan from 1. Exp 30 gives level 1, exp 31 gives level 2, and negative exp stays at
    /// level 1.
    /// </summary>
    public static int LevelOf(int exp)
    {
        var level = 1;
        while (level < MaxLevel && ExpForLevel(level + 1) <= exp)
            level++;
        return level;
    }

    /// <summary>書き起こした文を覚え、確定語を含んでいればその数だけ経験値を積む。</summary>
    public void RememberText(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
            return;
        data.Texts.Add(text);
        // Drops the oldest texts so the count stays at MaxTexts.
        if (data.Texts.Count > MaxTexts)
            data.Texts.RemoveRange(0, data.Texts.Count - MaxTexts);
        // The count is clamped to the stored texts, so it never asks for more texts than the list
        // still holds.
        data.UncheckedTexts = Math.Min(data.UncheckedTexts + 1, data.Texts.Count);
        // One point per distinct confirmed word found as an ordinal substring, however many times
        // it appears.
        Gain(data.Confirmed.Count(w => text.Contains(w, StringComparison.Ordinal)));
        Save();
    }

    public void VoiceLearned()
    {
        Gain(VoiceExp);
        Save();
    }

    public static int VoiceStars(int learnedVoices) => learnedVoices switch
    {
        < 10 => 1,
        < 25 => 2,
        < 50 => 3,
        < 100 => 4,
        _ => 5,
    };

    /// <summary>聞き違いを確認する文。まだ溜まっていないか、前回の確認から間もないときはnull。</summary>
    public IReadOnlyList<string>? TextsToCheck()
    {
        if (data.UncheckedTexts < CheckAfterTexts)
            return null;
        // A missing LastCheckedAt means no check has run yet, so there is no wait.
        if (data.LastCheckedAt is { } last && now() - last < CheckInterval)
            return null;
        // Returns the newest texts, capped at 60: 25 unchecked texts give the last 25, and 80 give
        // the last 60.
        var count = Math.Min(Math.Min(data.UncheckedTexts, MaxCheckTexts), data.Texts.Count);
        return data.Texts.Skip(data.Texts.Count - count).ToList();
    }

    /// <summary>確認の結果を取り込み、新たに確定した語を返す。</summary>
    public List<string> AddEvidence(IReadOnlyCollection<(string, string, int)> found, IReadOnlyList<string> checkedTexts)
    {
        if (checkedTexts.Count > 0)
        {
            // Checks are logged only when some sentences were checked, and only the last 30 are
            // kept.
            data.Checks.Add(new MisheardCheck { At = now(), Sentences = checkedTexts.Count, Found = found.Count });
            if (data.Checks.Count > 30)
                data.Checks.RemoveRange(0, data.Checks.Count - 30);
        }

        // The checked batch is taken to be the last checkedTexts.Count stored texts; everything
        // before it counts as history.
        var earlier = data.Texts.Take(Math.Max(0, data.Texts.Count - checkedTexts.Count)).ToList();
        foreach (var heard in found.Select(f => f.Item1.Trim()).Where(h => h.Length > 0).Distinct(StringComparer.Ordinal))
        {
            if (!data.Heard.ContainsKey(heard))
                data.Heard[heard] = new HeardStat { Seen = earlier.Count(t => t.Contains(heard, StringComparison.Ordinal)) };
        }

        // Every tracked string, including ones added just above, gains the number of checked
        // sentences containing it.
        foreach (var (heard, stat) in data.Heard)
            stat.Seen += checkedTexts.Count(t => t.Contains(heard, StringComparison.Ordinal));

        // Index is 1-based into checkedTexts. A report counts only if its sentence really contains
        // the heard string and the intended word is non-empty. Identical reports are counted once.
        foreach (var (heard, meant, index) in found.Select(f => (f.Item1.Trim(), f.Item2.Trim(), f.Item3)).Distinct())
        {
            if (index >= 1 && index <= checkedTexts.Count
                && checkedTexts[index - 1].Contains(heard, StringComparison.Ordinal)
                && meant.Length != 0
                && data.Heard.TryGetValue(heard, out var target))
                target.As[meant] = target.As.GetValueOrDefault(meant) + 1;
        }

        if (data.Heard.Count > MaxHeard)
        {
            // Over 500 tracked strings, the least-seen ones are evicted first.
            foreach (var key in data.Heard.OrderBy(p => p.Value.Seen).Take(data.Heard.Count - MaxHeard).Select(p => p.Key).ToList())
                data.Heard.Remove(key);
        }

        var added = new List<string>();
        foreach (var stat in data.Heard.Values)
        {
            var word = CertainWord(stat);
            if (word is not null && !data.Confirmed.Contains(word, StringComparer.Ordinal))
            {
                data.Confirmed.Add(word);
                added.Add(word);
            }
        }
        // Keeps the newest 200 confirmed words, dropping the oldest.
        if (data.Confirmed.Count > MaxConfirmed)
            data.Confirmed.RemoveRange(0, data.Confirmed.Count - MaxConfirmed);

        // The counter and timestamp are reset even when nothing was found, so the next check waits
        // again.
        data.UncheckedTexts = 0;
        data.LastCheckedAt = now();
        Save();
        return added;
    }

    /// <summary>
    /// Takes the most frequent intended word and caps its count at Seen, which keeps the ratio at 1
    /// or below. The Seen==0 guard also keeps LowerBound from dividing by zero.
    /// </summary>
    private static string? CertainWord(HeardStat stat)
    {
        if (stat.Seen == 0 || stat.As.Count == 0)
            return null;
        var (word, count) = stat.As.MaxBy(p => p.Value);
        if (LowerBound(Math.Min(count, stat.Seen), stat.Seen) < CertainLowerBound)
            return null;
        // Rejects words shorter than 2 or longer than 30 characters, and short all-hiragana words.
        if (word.Length is < 2 or > 30 || IsCommonWord(word))
            return null;
        return word;
    }

    /// <summary>割合 k/n のウィルソン信頼区間（95%）の下限。</summary>
    internal static double LowerBound(int k, int n)
    {
        const double z = 1.96;
        var p = (double)k / n;
        var center = p + z * z / (2 * n);
        var margin = z * Math.Sqrt(p * (1d - p) / n + z * z / (4d * n * n));
        return (center - margin) / (1d + z * z / n);
    }

    /// <summary>かえって聞き違いを招いているヒントを選び、確定語から外す。</summary>
    public List<string> HarmfulHints(IEnumerable<string> hints)
    {
        // A hint is harmful once it has been seen at least 20 times and flagged in more than 5% of
        // them, for example more than 1 of 20.
        var harmful = hints
            .Where(w => data.Heard.TryGetValue(w, out var stat) && stat.Seen >= 20 && stat.Flagged > HarmRate * stat.Seen)
            .ToList();
        if (harmful.Count > 0)
        {
            // The save happens only when something was actually removed.
            data.Confirmed.RemoveAll(w => harmful.Contains(w));
            Save();
        }
        return harmful;
    }

    /// <summary>
    /// Counts flagged strings whose best word is not certain yet or not yet confirmed.
    /// </summary>
    public int PendingCount => data.Heard.Values.Count(s =>
    {
        if (s.Flagged <= 0)
            return false;
        var word = CertainWord(s);
        return word is null || !data.Confirmed.Contains(word, StringComparer.Ordinal);
    });

    public IReadOnlyList<string> ConfirmedWords => data.Confirmed;

    public IReadOnlyList<PracticeWord> Words => data.Words;

    public bool IsCertain(string word) =>
        data.Confirmed.Contains(word, StringComparer.Ordinal) || Basics.Contains(word, StringComparer.Ordinal);

    public void HintAdopted()
    {
        Gain(AdoptExp);
        Save();
    }

    public void Reset()
    {
        // Replaces everything, including experience received from other devices.
        data = new PracticeData();
        Save();
    }

    public void CheckFailed()
    {
        // Moves the timestamp so TextsToCheck waits another interval. UncheckedTexts is kept, so
        // the same texts come back later.
        data.LastCheckedAt = now();
        Save();
    }

    /// <summary>次の練習の語。前回外した確定語、確定語、語彙、基本語の順に、まだ身に付いていないものから選ぶ。</summary>
    public List<PracticeItem> NextRound(IEnumerable<string> vocabulary, int count = RoundSize)
    {
        // Confirmed words are reversed so the newest come first. Missed confirmed words lead the
        // list, and Distinct keeps each word at its first, highest-priority place before mastered
        // words are filtered out.
        var known = data.Words.ToDictionary(w => w.Text, StringComparer.Ordinal);
        var confirmed = data.Confirmed.AsEnumerable().Reverse().ToList();
        return confirmed.Where(w => known.TryGetValue(w, out var k) && k.Tries > 0 && !k.LastHit)
            .Concat(confirmed)
            .Concat(vocabulary)
            .Concat(Basics)
            .Distinct(StringComparer.Ordinal)
            .Where(w => !known.TryGetValue(w, out var k) || !IsMastered(k))
            .Take(count)
            .Select(w => new PracticeItem(w, string.Format(CultureInfo.InvariantCulture,
                Templates[(known.GetValueOrDefault(w)?.Tries ?? 0) % Templates.Length], w)))
            .ToList();
    }

    /// <summary>ほかの端末へ送る記録。聞き取った文は送らない。</summary>
    public (Dictionary<string, int>, Dictionary<string, Dictionary<string, int>>, List<PracticeWord>) ToSync(string deviceId) =>
    (
        new Dictionary<string, int>(data.OtherExp) { [deviceId] = data.Exp },
        ByName(data.JobExp, data.OtherJobExp, deviceId),
        data.Words.Select(w =>
        {
            var copy = Copy(w);
            // LastHeard is cleared on the copy only, so the stored word keeps it.
            copy.LastHeard = null;
            return copy;
        }).ToList()
    );

    public Dictionary<string, Dictionary<string, int>> StylesToSync(string deviceId) =>
        ByName(data.StyleExp, data.OtherStyleExp, deviceId);

    public void StylesFromSync(string deviceId, IReadOnlyDictionary<string, Dictionary<string, int>> expByStyle) =>
        MergeByName(data.StyleExp, data.OtherStyleExp, deviceId, expByStyle);

    private static Dictionary<string, Dictionary<string, int>> ByName(
        Dictionary<string, int> mine, Dictionary<string, Dictionary<string, int>> others, string deviceId)
    {
        // Copies the inner dictionaries so the caller cannot change the stored data.
        var result = others.ToDictionary(p => p.Key, p => new Dictionary<string, int>(p.Value), StringComparer.Ordinal);
        foreach (var (name, exp) in mine)
        {
            if (!result.TryGetValue(name, out var byDevice))
                result[name] = byDevice = new Dictionary<string, int>();
            byDevice[deviceId] = exp;
        }
        return result;
    }

    private static void MergeByName(
        Dictionary<string, int> mine, Dictionary<string, Dictionary<string, int>> others, string deviceId,
        IReadOnlyDictionary<string, Dictionary<string, int>> received)
    {
        // Every (name, device) pair merges by maximum, so receiving the same data again never adds
        // to the totals. Values for this device go into mine.
        foreach (var (name, byDevice) in received)
        {
            foreach (var (device, exp) in byDevice)
            {
                if (device == deviceId)
                {
                    mine[name] = Math.Max(mine.GetValueOrDefault(name), exp);
                }
                else
                {
                    if (!others.TryGetValue(name, out var known))
                        others[name] = known = new Dictionary<string, int>();
                    known[device] = Math.Max(exp, known.GetValueOrDefault(device));
                }
            }
        }
    }

    public void FromSync(string deviceId, IReadOnlyDictionary<string, int> expByDevice, IEnumerable<PracticeWord> words,
        IReadOnlyDictionary<string, Dictionary<string, int>>? expByJob = null)
    {
        foreach (var (device, exp) in expByDevice)
        {
            if (device == deviceId)
                data.Exp = Math.Max(data.Exp, exp);
            else
                data.OtherExp[device] = Math.Max(exp, data.OtherExp.GetValueOrDefault(device));
        }

        if (expByJob is not null)
            MergeByName(data.JobExp, data.OtherJobExp, deviceId, expByJob);

        foreach (var word in words)
        {
            // A word from another device is added if it is new, and replaces the local one only if
            // it has more tries.
            var i = data.Words.FindIndex(w => w.Text == word.Text);
            if (i < 0)
            {
                data.Words.Add(Copy(word));
            }
            else if (word.Tries > data.Words[i].Tries)
            {
                var lastHeard = data.Words[i].LastHeard;
                data.Words[i] = Copy(word);
                // Incoming words arrive without LastHeard, so the local value is kept.
                data.Words[i].LastHeard ??= lastHeard;
            }
        }
        Save();
    }

    /// <summary>
    /// Field-by-field copy so stored words never share objects with the caller.
    /// </summary>
    private static PracticeWord Copy(PracticeWord w) => new()
    {
        Text = w.Text,
        Tries = w.Tries,
        Hits = w.Hits,
        LastHit = w.LastHit,
        LastHeard = w.LastHeard,
    };

    public PracticeOutcome Record(PracticeItem item, string heard)
    {
        // Blank recognition results change nothing and give no experience.
        if (heard.Trim().Length == 0)
            return new PracticeOutcome(false, "", 0);

        var word = data.Words.Find(w => w.Text == item.Word);
        if (word is null)
        {
            word = new PracticeWord { Text = item.Word };
            data.Words.Add(word);
        }

        // A hit is checked against the original item word, then tries, last result and hits are
        // updated; a miss remembers what was heard.
        var hit = Heard(heard, item.Word);
        word.Tries++;
        word.LastHit = hit;
        if (hit)
            word.Hits++;
        else
            word.LastHeard = heard;

        // Only hits earn experience (HitExp, 3).
        var exp = hit ? HitExp : 0;
        Gain(exp);
        Save();
        return new PracticeOutcome(hit, heard, exp);
    }

    /// <summary>
    /// Containment after normalizing both sides: 「議事録です。」 becomes 「議事録です」, which contains 議事録.
    /// </summary>
    public static bool Heard(string heard, string word) =>
        Normalize(heard).Contains(Normalize(word), StringComparison.Ordinal);

    /// <summary>4文字以下のひらがな（長音を含む）だけの語。</summary>
    internal static bool IsCommonWord(string text) =>
        text.Length <= 4 && text.All(c => c is >= 'ぁ' and <= 'ゖ' or 'ー');

    /// <summary>
    /// Mastered means at least three hits in total and a hit on the latest try.
    /// </summary>
    private static bool IsMastered(PracticeWord word) => word.LastHit && word.Hits >= MasteredHits;

    /// <summary>
    /// NFKC folds full-width forms, so 「ＡＢＣ、」 becomes abc once it is lowercased and punctuation,
    /// symbols and whitespace are dropped.
    /// </summary>
    internal static string Normalize(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text.Normalize(NormalizationForm.FormKC).ToLowerInvariant())
        {
            if (!char.IsWhiteSpace(c) && !char.IsPunctuation(c) && !char.IsSymbol(c))
                sb.Append(c);
        }
        return sb.ToString();
    }

    private static PracticeData? Load(string? path)
    {
        if (path is null || !File.Exists(path))
            return null;
        try
        {
            // Any failure to decrypt or parse is logged and returns null, so the caller falls back
            // to an empty record.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<PracticeData>(Encoding.UTF8.GetString(bytes));
        }
        catch (Exception ex)
        {
            Log.Warn("練習の記録を読み込めませんでした", ex);
            return null;
        }
    }

    public void SwitchAccount(string previousEmail, string nextEmail)
    {
        // Without a file path there is nothing to archive, so the record is just cleared.
        if (path is null)
        {
            data = new PracticeData();
            return;
        }

        // The current record must be archived before data is replaced, or it would be lost.
        SaveTo(ArchivePath(previousEmail));
        data = Load(ArchivePath(nextEmail)) ?? new PracticeData();
        Save();
    }

    private string ArchivePath(string email)
    {
        // パスにメールアドレスの@や.を混ぜない
        var key = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())))[..16].ToLowerInvariant();
        return Path.Combine(Path.GetDirectoryName(path!)!, $"practice-{key}.dat");
    }

    private void Save()
    {
        // An in-memory book with no path never touches the disk.
        if (path is not null)
            SaveTo(path);
    }

    private void SaveTo(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var bytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data)), Entropy, DataProtectionScope.CurrentUser);
            var tmp = path + ".tmp";
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous file in place.
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, true);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed; the in-memory record is kept.
            Log.Warn("練習の記録を保存できませんでした", ex);
        }
    }
}
