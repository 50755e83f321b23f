/*
 * Fetches a file of known size and SHA-256 hash, trying a list of locations in order until one
 * succeeds. Each attempt streams the body into a sibling .part file while hashing it, then checks
 * the length and hash before moving the file onto the target path. A failed attempt deletes the
 * .part file, and DownloadAsync moves on to the next location unless the call was cancelled or
 * that location was the last. Progress is reported as a fraction of the expected byte count.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace MicPen.Core;

/// <summary>文字起こしモデルの下ろし方。</summary>
public static class ModelDownloader
{
    /// <summary>
    /// One 1,048,576-byte size serves as both the file stream buffer and the read buffer.
    /// </summary>
    const int BufferBytes = 1 << 20;

    /// <remarks>
    /// 置き場所を順に試し、取れなかったら次の置き場所から取り直す。
    /// 取り消されたときと、最後の置き場所でも取れなかったときはそのまま投げる。
    /// </remarks>
    public static async Task DownloadAsync(HttpClient http, IReadOnlyList<Uri> urls, string path,
        long bytes, string sha256, IProgress<double> progress, CancellationToken cancellationToken)
    {
        if (urls.Count == 0)
            throw new ArgumentException("モデルの置き場所がありません", nameof(urls));

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var name = Path.GetFileName(path);
        // The loop has no exit test and ends only by return or when the catch filter fails; with
        // three locations, a failure at i = 2 gives 3 < 3, so that exception propagates.
        for (var i = 0; ; i++)
        {
            try
            {
                Log.Info($"モデルのダウンロード開始: {name}（{urls[i].Host}）");
                await DownloadOnceAsync(http, urls[i], path, bytes, sha256, progress, cancellationToken);
                Log.Info("モデルのダウンロード完了: " + name);
                return;
            }
            catch (Exception e) when (e is not OperationCanceledException && i + 1 < urls.Count)
            {
                Log.Warn($"モデルをダウンロードできなかったので、次の置き場所から取り直します: {name}（{urls[i].Host}）", e);
            }
        }
    }

    /// <remarks>
    /// 最後まで受け取ってから確かめ、壊れていたら丸ごと捨てる。
    /// </remarks>
    static async Task DownloadOnceAsync(HttpClient http, Uri url, string path,
        long bytes, string sha256, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var partPath = path + ".part";
        try
        {
            // Completing on headers lets the body be read in chunks rather than buffered whole.
            using var response = await http.GetAsync(url,
                HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = new FileStream(partPath, FileMode.Create, FileAccess.Write,
                       FileShare.None, BufferBytes, useAsync: true))
            {
                var buffer = new byte[BufferBytes];
                var lastReport = Environment.TickCount64;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    received += read;
                    if (received > bytes)
                        throw new InvalidDataException("ダウンロードしたモデルの大きさが違いました（"
                                                       + Path.GetFileName(path) + "）");

                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);

                    // Reports at most about once every 200 ms of TickCount64 time.
                    if (Environment.TickCount64 - lastReport >= 200)
                    {
                        progress.Report((double)received / bytes);
                        lastReport = Environment.TickCount64;
                    }
                }
            }

            if (received != bytes)
                throw new IOException($"ダウンロードが途中で切れました（{received:N0} / {bytes:N0} バイト）");

            // The computed hex is lowercase, and ignoring case also accepts an uppercase expected
            // hash.
            if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), sha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ダウンロードしたモデルの中身が違いました（"
                                               + Path.GetFileName(path) + "）");

            File.Move(partPath, path, overwrite: true);
            // Throttling may skip the last chunk, so completion is reported explicitly.
            progress.Report(1);
        }
        catch
        {
            TryDelete(partPath);
            throw;
        }
    }

    static void TryDelete(string path)
    {
        // Errors are swallowed so that the original failure is the one that gets rethrown.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
