/*
 * Describes the two model files by name, byte size and SHA-256 hash, and keeps them in a models
 * directory. A semaphore serializes DownloadMissingAsync, which first renames older copies whose
 * size and hash match, then downloads what is still absent while reporting progress weighted by
 * bytes, and finally deletes any .onnx file outside the kept set. A voiceprint counts as current
 * only when it records the speaker model's key together with the verification method.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using MicPen.Core;

namespace MicPen.Audio;

public sealed record StandbyModelInfo(string FileName, long Bytes, string Sha256, IReadOnlyList<Uri> DownloadUrls)
{
    // 保存する名前には中身の指紋を含め、中身が違えば別のファイルになるようにする。
    public string StoredName
        => Path.GetFileNameWithoutExtension(FileName) + "." + Sha256.Substring(0, 8) + Path.GetExtension(FileName);

    public string FilePath => Path.Combine(AppPaths.ModelsDir, StoredName);

    public bool IsDownloaded => File.Exists(FilePath);

    /// <summary>
    /// Joins the file name with the first 12 hex characters of the hash.
    /// </summary>
    public string Key => FileName + "@" + Sha256.Substring(0, 12);
}

/// <summary>
/// 待機中の聞き方で使う、話しているかを見分けるモデルと、誰の声かを確かめるモデル。
/// 足りないものを取り込み、古い名前で置かれた同じ中身のファイルは名前を変えて使い、
/// 使わなくなったモデルは消す。
/// </summary>
public static class StandbyModels
{
    public static readonly StandbyModelInfo Voice = new("silero_vad.onnx",
        643854L, "9e2449e1087496d8d4caba907f23e0bd3f78d91fa552479bb9c23ac09cbb1fd6",
        [new Uri("https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/silero_vad.onnx")]);
    public static readonly StandbyModelInfo Speaker = new("3dspeaker_speech_campplus_sv_zh_en_16k-common_advanced.onnx",
        28281164L, "aa3cfc16963a10586a9393f5035d6d6b57e98d358b347f80c2a30bf4f00ceba2",
        [new Uri("https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-recongition-models/3dspeaker_speech_campplus_sv_zh_en_16k-common_advanced.onnx")]);
    public static readonly IReadOnlyList<StandbyModelInfo> All = [Voice, Speaker];

    /// <summary>
    /// Lets only one download and cleanup run at a time across all callers.
    /// </summary>
    private static readonly SemaphoreSlim DownloadLock = new(1, 1);

    public static string VoiceprintModelId => Speaker.Key + "#" + SpeakerVerifier.Method;

    /// <summary>
    /// A voiceprint made under another model key or method is not current.
    /// </summary>
    public static bool IsCurrent(Voiceprint voiceprint) => voiceprint.Model == VoiceprintModelId;

    public static bool AllDownloaded => All.All(m => m.IsDownloaded);

    /// <summary>
    /// Rounds in units of 1e6 bytes and never reports below 1, so 28281164 bytes give 28.
    /// </summary>
    public static int MissingMegabytes
        => Math.Max(1, (int)Math.Round(All.Where(m => !m.IsDownloaded).Sum(m => m.Bytes) / 1e6));

    public static Task DownloadMissingAsync(HttpClient http, IProgress<double> progress, CancellationToken cancellationToken)
        => DownloadMissingAsync(http, AppPaths.ModelsDir, All, All, progress, cancellationToken);

    /// <summary>
    /// Both public overloads keep every model listed in All.
    /// </summary>
    public static Task DownloadMissingAsync(HttpClient http, IReadOnlyList<StandbyModelInfo> needed,
        IProgress<double> progress, CancellationToken cancellationToken)
        => DownloadMissingAsync(http, AppPaths.ModelsDir, needed, All, progress, cancellationToken);

    internal static async Task DownloadMissingAsync(HttpClient http, string dir, IReadOnlyList<StandbyModelInfo> needed,
        IReadOnlyList<StandbyModelInfo> keep, IProgress<double> progress, CancellationToken cancellationToken)
    {
        await DownloadLock.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(dir);
            // Hashing runs on a pool thread rather than on the caller's thread.
            await Task.Run(() =>
            {
                foreach (var model in keep.Union(needed)) AdoptOldFile(dir, model);
            }, cancellationToken);
            // Only the existence of a file is checked here, not its content.
            var missing = needed.Where(m => !File.Exists(Path.Combine(dir, m.StoredName))).ToList();
            double total = missing.Sum(m => m.Bytes);
            double done = 0;
            foreach (var model in missing)
            {
                var offset = done;
                // For models of 600 and 400 bytes, halfway through the second model reports (600 +
                // 200) / 1000 = 0.8.
                var modelProgress = new Progress<double>(p => progress.Report((offset + p * model.Bytes) / total));
                await ModelDownloader.DownloadAsync(http, model.DownloadUrls, Path.Combine(dir, model.StoredName),
                    model.Bytes, model.Sha256, modelProgress, cancellationToken);
                done += model.Bytes;
            }
            // Runs after the downloads so that newly stored files are in the kept set.
            RemoveUnused(dir, keep.Union(needed).ToList());
            progress.Report(1);
        }
        finally
        {
            DownloadLock.Release();
        }
    }

    // 指紋を含まない古い名前で置かれていて、中身が同じなら、新しい名前に変えて使う。
    private static void AdoptOldFile(string dir, StandbyModelInfo model)
    {
        var stored = Path.Combine(dir, model.StoredName);
        var old = Path.Combine(dir, model.FileName);
        if (File.Exists(stored) || !File.Exists(old)) return;
        try
        {
            // The size check runs first and avoids hashing a file that cannot match.
            if (new FileInfo(old).Length != model.Bytes) return;
            using (var stream = File.OpenRead(old))
            {
                if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), model.Sha256,
                    StringComparison.OrdinalIgnoreCase)) return;
            }
            // Renamed only once both its size and hash match.
            File.Move(old, stored);
            Log.Info("モデルの名前を変えました（中身は同じ）: " + model.FileName + " → " + model.StoredName);
        }
        catch (Exception ex)
        {
            // The old file stays where it is, the stored name is still missing, and a download
            // follows.
            Log.Warn("モデルの名前を変えられなかったので、ダウンロードし直します: " + model.FileName, ex);
        }
    }

    private static void RemoveUnused(string dir, IReadOnlyList<StandbyModelInfo> models)
    {
        var used = models.Select(m => m.StoredName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Scans only .onnx files at the top of the directory, so unadopted old-named copies are
        // deleted as well.
        foreach (var path in Directory.EnumerateFiles(dir, "*.onnx"))
        {
            var name = Path.GetFileName(path);
            if (used.Contains(name)) continue;
            try
            {
                File.Delete(path);
                Log.Info("使わなくなったモデルを消しました: " + name);
            }
            catch (Exception ex)
            {
                // A failed delete is logged, and the loop continues with the next file.
                Log.Warn("使わなくなったモデルを消せませんでした: " + name, ex);
            }
        }
    }
}
