/*
 * Stores the voiceprint as JSON in one file and caches the last result, keyed by the file's last
 * write time. Load rereads only when that time differs, and Save and Delete update the cache
 * themselves. One lock serializes reads, writes and deletes within an instance.
 */
using System.IO;
using System.Text.Json;
using MicPen.Core;

namespace MicPen.Audio;

/// <summary>
/// 登録した声を JSON ファイルに置く。読むのは何度も呼ばれるので、
/// ファイルが書き換わっていなければ前に読んだものを返す。
/// </summary>
public sealed class VoiceprintStore
{
    private readonly string path;
    private readonly Lock gate = new();
    private Voiceprint? cached;
    // cached を読んだときのファイルの書き込み時刻。読めなかったときも覚えて、読み直さない。
    private DateTime? cachedWriteTime;

    public VoiceprintStore()
        : this(Path.Combine(AppPaths.LocalDir, "voiceprint.json"))
    {
    }

    internal VoiceprintStore(string path)
    {
        this.path = path;
    }

    public bool Exists => File.Exists(path);

    public Voiceprint? Load()
    {
        lock (gate)
        {
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                cached = null;
                cachedWriteTime = null;
                return null;
            }
            // A null cachedWriteTime never equals an existing file's time, so the first Load after
            // start or Delete always reads the file.
            if (cachedWriteTime == file.LastWriteTimeUtc) return cached;
            try
            {
                cached = JsonSerializer.Deserialize<Voiceprint>(File.ReadAllBytes(path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                Log.Warn("登録した声を読めませんでした", e);
                cached = null;
            }
            // The time is kept even after a failed read, so a broken file is logged once and not
            // parsed again until it changes.
            cachedWriteTime = file.LastWriteTimeUtc;
            return cached;
        }
    }

    public void Save(Voiceprint voiceprint, string logReason)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // 書きかけで落ちても前のファイルが残るよう、別の名前に書いてから置き換える
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(voiceprint));
            File.Move(temp, path, overwrite: true);
            cached = voiceprint;
            // Records the new file's time so the next Load returns this object without reading the
            // file.
            cachedWriteTime = File.GetLastWriteTimeUtc(path);
        }
        Log.Info(logReason);
    }

    public void Delete()
    {
        lock (gate)
        {
            if (File.Exists(path)) File.Delete(path);
            cached = null;
            cachedWriteTime = null;
        }
        Log.Info("登録した声を消しました");
    }
}
