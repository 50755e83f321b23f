/*
 * Keeps the state that several devices share and merges two copies of it so the result can be
 * stored on both. Merge first applies the later learning-reset time to each side, then merges each
 * kind of data by its own rule. Dated values take the newer side, and per-device counts take the
 * larger number. Practice words keep the row with more tries, and vocabulary is a union that
 * honours removal records. Because every rule is a maximum or a newest-wins choice, merging the
 * result again with either input gives the same content. Canonical turns that content into one
 * fixed JSON string for comparison.
 */
using System.Text.Json;
using System.Linq;

namespace MicPen.Core;

/// <summary>
/// 複数台で合わせる中身（増えたのはすべて既定値つきで、古い版どうしでも壊れない）
/// </summary>
public sealed class SyncData
{
    /// <summary>
    /// Merge returns the local copy unchanged when the remote Format is greater than this value.
    /// </summary>
    public const int CurrentFormat = 2;

    /// <summary>増えたのは既定値つき＝古い版どうしでも壊れない</summary>
    public int Format { get; set; } = CurrentFormat;
    /// <summary>
    /// After a merge, terms are in the order they were learned, oldest first, and the list is
    /// capped at AppSettings.MaxVocabulary.
    /// </summary>
    public List<string> Vocabulary { get; set; } = [];

    /// <summary>用語→「この台がいつ覚えたか」（覚えた順に並べるのに使う。時刻が無い語は最も古い扱い）</summary>
    public Dictionary<string, DateTimeOffset> VocabularyAddedAt { get; set; } = [];

    /// <summary>用語→いつ消したか（消したことを残す墓。残しておかないと他の台から戻ってくる）</summary>
    public Dictionary<string, DateTimeOffset> VocabularyRemovedAt { get; set; } = [];

    // 学習を消した記録（全部消す／用語を消す）。新しい方の時刻より前に覚えた用語は、どちらの台でも落とす
    public DateTimeOffset? ResetAt { get; set; }

    // ひとことメモ（更新日時つきで、新しい側が勝つ）
    public List<VoiceSnippet> Snippets { get; set; } = [];
    public DateTimeOffset? SnippetsUpdatedAt { get; set; }

    // 仕上げる言葉／ふだん使う言葉（新しい側が勝つ）
    public string? EnterPhrase { get; set; }
    public DateTimeOffset? EnterPhraseUpdatedAt { get; set; }
    public string? Job { get; set; }
    public DateTimeOffset? JobUpdatedAt { get; set; }

    // 上げた量の記録
    public Dictionary<string, int> ExpByDevice { get; set; } = [];
    public Dictionary<string, Dictionary<string, int>> ExpByJob { get; set; } = [];
    public Dictionary<string, Dictionary<string, int>> ExpByStyle { get; set; } = [];

    // 苦手な言葉
    public List<PracticeWord> Words { get; set; } = [];

    /// <summary>
    /// 相手の中身と私の中身を合わせて、両方の台に置くべき中身を返す（足す方式。
    /// 合わせた後、もう一度合わせても変わらない）
    /// </summary>
    public static SyncData Merge(SyncData local, SyncData remote)
    {
        // The local object itself is returned here, not a copy, so a remote written by a newer
        // format is never partly read.
        if (remote is null || remote.Format > CurrentFormat) return local;

        // 学習を消した時刻は新しい方を両方に当て、その時刻より前に覚えた学習を落とす
        // （リセットしたあとの学習は残す）
        var resetAt = Later(local.ResetAt, remote.ResetAt);
        if (resetAt is { } r)
        {
            // Only a side whose own reset is missing or older is filtered, because a side already
            // at r has nothing left from before it. For example, if local reset at 10:00 and
            // remote has no reset, remote terms learned at 09:00 are dropped and those learned at
            // 11:00 are kept.
            if (local.ResetAt is not { } a || a < r) local = WithoutLearningBefore(local, r);
            if (remote.ResetAt is not { } b || b < r) remote = WithoutLearningBefore(remote, r);
        }

        // ひとことメモ・仕上げる言葉・ふだん使う言葉は、更新日時が新しい方を置く
        // （ひとことメモにどちらも日時が無いときは、言葉ごとに重ねず合わせて10件まで）
        var (snippets, snippetsAt) = local.SnippetsUpdatedAt is not null || remote.SnippetsUpdatedAt is not null
            ? Newer(local.Snippets, local.SnippetsUpdatedAt, remote.Snippets, remote.SnippetsUpdatedAt)
            : (remote.Snippets.Concat(local.Snippets).DistinctBy(s => s.Phrase, StringComparer.Ordinal)
                    .Take(AppSettings.MaxSnippets).ToList(), (DateTimeOffset?)null);
        // Newer keeps the local value on equal times, so the result does not change when a merge
        // is repeated.
        var (enter, enterAt) = Newer(local.EnterPhrase, local.EnterPhraseUpdatedAt,
            remote.EnterPhrase, remote.EnterPhraseUpdatedAt);
        var (job, jobAt) = Newer(local.Job, local.JobUpdatedAt, remote.Job, remote.JobUpdatedAt);

        // 上げた量は大きい方（各台の合計）
        var exp = new Dictionary<string, int>(remote.ExpByDevice);
        foreach (var (dev, v) in local.ExpByDevice)
            exp[dev] = Math.Max(v, exp.GetValueOrDefault(dev));

        // 上げた言葉・始動先の数（台ごと・名前ごとに大きい方）
        var expJob = MergeByName(local.ExpByJob, remote.ExpByJob);
        var expStyle = MergeByName(local.ExpByStyle, remote.ExpByStyle);

        // 苦手な言葉（試した回数が多い方の行を残す）
        var words = remote.Words.Concat(local.Words)
            .GroupBy(w => w.Text, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(w => w.Tries).First())
            .ToList();

        // 用語：足す方式（どちらかにあれば残す。消した記録は語ごとに新しい時刻の方を残す）
        var removedAt = new Dictionary<string, DateTimeOffset>(remote.VocabularyRemovedAt, StringComparer.Ordinal);
        foreach (var (word, t) in local.VocabularyRemovedAt)
            removedAt[word] = removedAt.TryGetValue(word, out var u) && u > t ? u : t;
        var (vocabulary, addedAt) = MergeVocabulary(local, remote, removedAt);

        return new SyncData
        {
            Vocabulary = vocabulary,
            VocabularyAddedAt = addedAt,
            VocabularyRemovedAt = removedAt,
            ResetAt = resetAt,
            Snippets = snippets,
            SnippetsUpdatedAt = snippetsAt,
            EnterPhrase = enter,
            EnterPhraseUpdatedAt = enterAt,
            Job = job,
            JobUpdatedAt = jobAt,
            ExpByDevice = exp,
            ExpByJob = expJob,
            ExpByStyle = expStyle,
            Words = words,
        };
    }

    /// <summary>
    /// 用語を足す方式で合わせる：両方の一覧の語を集め、覚えた時刻の新しい方を取る。
    /// その時刻以降に消された語は落とし、覚えた順（同じ時刻は文字順）に並べて新しい方から100語まで残す
    /// </summary>
    private static (List<string>, Dictionary<string, DateTimeOffset>) MergeVocabulary(
        SyncData local, SyncData remote, IReadOnlyDictionary<string, DateTimeOffset> removedAt)
    {
        // 語ごとに、どちらかの台で覚えた時刻の新しい方を取る（時刻が無ければ最も古い扱い）
        var times = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        // Terms with no recorded time get MinValue, so they sort as oldest and are the first cut
        // by the cap.
        foreach (var d in new[] { remote, local })
            foreach (var w in d.Vocabulary)
            {
                var at = d.VocabularyAddedAt.GetValueOrDefault(w, DateTimeOffset.MinValue);
                if (!times.TryGetValue(w, out var t) || at > t) times[w] = at;
            }
        foreach (var (w, t) in removedAt)
            if (times.TryGetValue(w, out var u) && u <= t) times.Remove(w);  // 消した時刻より後に覚えた記録があれば残す
        var list = times.OrderBy(p => p.Value)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key)
            .TakeLast(AppSettings.MaxVocabulary).ToList();
        // MinValue times are left out of the map, so untimed terms stay untimed rather than
        // gaining a stored MinValue.
        return (list, list.Where(w => times[w] != DateTimeOffset.MinValue)
            .ToDictionary(w => w, w => times[w], StringComparer.Ordinal));
    }

    /// <summary>台ごと・名前ごとに大きい方（上げた言葉・始動先）</summary>
    private static Dictionary<string, Dictionary<string, int>> MergeByName(
        Dictionary<string, Dictionary<string, int>> local, Dictionary<string, Dictionary<string, int>> remote)
    {
        // Each remote inner dictionary is copied, and names found only in local get a new one, so
        // neither input is changed by the max updates below.
        var outer = remote.ToDictionary(p => p.Key, p => new Dictionary<string, int>(p.Value),
            StringComparer.Ordinal);
        foreach (var (name, byDevice) in local)
        {
            if (!outer.TryGetValue(name, out var inner)) outer[name] = inner = [];
            foreach (var (device, v) in byDevice)
                inner[device] = Math.Max(v, inner.GetValueOrDefault(device));
        }
        return outer;
    }

    /// <summary>値は更新日時が新しい方を選ぶ（相手の値のときは相手の日時もそのまま置く：古い側が押し出さない）</summary>
    private static (T?, DateTimeOffset?) Newer<T>(T? local, DateTimeOffset? localAt,
        T? remote, DateTimeOffset? remoteAt)
    {
        // 手元の日時が最小値（決めていない）で、相手に日時が無いときは相手の値を置く
        if (localAt == DateTimeOffset.MinValue && remoteAt is null)
            return (remote, remoteAt);
        // Remote wins only with a time that is strictly later than the local one, or when local
        // has no time at all.
        return remoteAt is { } r && (localAt is null || r > localAt.Value)
            ? (remote, remoteAt)
            : (local, localAt);
    }

    /// <summary>
    /// Returns the later of two optional times. When either is null it returns the other, and when
    /// they are equal it returns b.
    /// </summary>
    private static DateTimeOffset? Later(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : b is null ? a : a.Value > b.Value ? a : b;

    /// <summary>学習を消した時刻より後に覚えた用語だけを残した写し（上げた量と苦手な言葉は持ち越さない）</summary>
    private static SyncData WithoutLearningBefore(SyncData d, DateTimeOffset reset)
    {
        // A term with no recorded time counts as learned before any reset and is dropped.
        var vocabulary = d.Vocabulary.Where(w =>
            d.VocabularyAddedAt.TryGetValue(w, out var at) && at > reset).ToList();
        // The counts and practice words are left at their empty defaults. RemovedAt and Snippets
        // point at the same objects as d.
        return new SyncData
        {
            Format = d.Format,
            Vocabulary = vocabulary,
            VocabularyAddedAt = vocabulary.ToDictionary(w => w, w => d.VocabularyAddedAt[w],
                StringComparer.Ordinal),
            VocabularyRemovedAt = d.VocabularyRemovedAt,
            ResetAt = d.ResetAt,
            Snippets = d.Snippets,
            SnippetsUpdatedAt = d.SnippetsUpdatedAt,
            EnterPhrase = d.EnterPhrase,
            EnterPhraseUpdatedAt = d.EnterPhraseUpdatedAt,
            Job = d.Job,
            JobUpdatedAt = d.JobUpdatedAt,
        };
    }

    /// <summary>台ごとにそろえた形（中身が同じなら文字列もいつも同じ）</summary>
    public string Canonical() => JsonSerializer.Serialize(new SyncData
    {
        Format = Format,
        Vocabulary = Vocabulary,
        VocabularyAddedAt = VocabularyAddedAt.OrderBy(p => p.Key, StringComparer.Ordinal)
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
        VocabularyRemovedAt = VocabularyRemovedAt.OrderBy(p => p.Key, StringComparer.Ordinal)
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
        ResetAt = ResetAt,
        Snippets = Snippets,
        SnippetsUpdatedAt = SnippetsUpdatedAt,
        EnterPhrase = EnterPhrase,
        EnterPhraseUpdatedAt = EnterPhraseUpdatedAt,
        Job = Job,
        JobUpdatedAt = JobUpdatedAt,
        ExpByDevice = ExpByDevice.OrderBy(p => p.Key, StringComparer.Ordinal)
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
        ExpByJob = ExpByJob.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key,
            p => p.Value.OrderBy(d => d.Key, StringComparer.Ordinal)
                .ToDictionary(d => d.Key, d => d.Value, StringComparer.Ordinal), StringComparer.Ordinal),
        ExpByStyle = ExpByStyle.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key,
            p => p.Value.OrderBy(d => d.Key, StringComparer.Ordinal)
                .ToDictionary(d => d.Key, d => d.Value, StringComparer.Ordinal), StringComparer.Ordinal),
        Words = Words.OrderBy(w => w.Text, StringComparer.Ordinal).ToList(),
    });
}
