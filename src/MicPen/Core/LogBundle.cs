/*
 * Builds a gzip bundle for support requests. LogBundleInfo.From snapshots the version, OS and
 * settings, and Header renders them as text. Create gathers the log files newest first and reads
 * as much of them as a byte budget allows. It then compresses the header and logs, halving the
 * budget until the result fits maxBytes.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace MicPen.Core;

/// <summary>ログに添える、送ったときの様子。ログインのトークンは持たない</summary>
public sealed record LogBundleInfo(
    string AppVersion,
    string Os,
    DateTimeOffset CreatedAt,
    string? Email,
    bool LoggedIn,
    bool LoginExpired,
    bool StandbyOn,
    bool HoldToTalk,
    string TalkKey,
    string? Microphone,
    bool BluetoothMic,
    int VoiceSensitivity,
    string Job,
    string Style,
    int Vocabulary,
    int Snippets,
    string? ServerUrl)
{
    public static LogBundleInfo From(AppSettings settings, bool loggedIn, bool loginExpired, bool standbyOn, bool bluetoothMic) =>
        new(
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0",
            RuntimeInformation.OSDescription,
            DateTimeOffset.Now,
            settings.LoginEmail,
            loggedIn,
            loginExpired,
            standbyOn,
            settings.HoldToTalk,
            settings.TalkKeyName,
            settings.MicrophoneName,
            bluetoothMic,
            settings.VoiceSensitivity,
            settings.CurrentJob,
            settings.CurrentStyle,
            settings.Vocabulary.Count,
            settings.Snippets.Count,
            string.IsNullOrWhiteSpace(settings.ServerUrl) ? null : settings.ServerUrl.Trim());
}

/// <summary>
/// 送るログ一式を作る。様子の見出しと、新しい方から上限までのログを gzip にまとめる。
/// </summary>
public static class LogBundle
{
    /// <param name="note">問い合わせに添える一言（なければ null）</param>
    /// <param name="maxBytes">まとめた後の大きさの上限</param>
    public static byte[] Create(LogBundleInfo info, string? note, long maxBytes)
    {
        var header = Encoding.UTF8.GetBytes(Header(info, note));
        // Sorting by name after time gives files with the same write time a fixed order; a missing
        // directory gives an empty list.
        var files = Directory.Exists(AppPaths.LogsDir)
            ? new DirectoryInfo(AppPaths.LogsDir).GetFiles("*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ThenByDescending(f => f.Name, StringComparer.Ordinal)
                .ToList()
            : [];

        // ログはふつうよく縮むが、縮まなかったときは減らして作り直す
        for (var budget = maxBytes - header.Length; ; budget /= 2)
        {
            var bundle = Compress(header, NewestLogs(files, budget));
            if (bundle.Length <= maxBytes || budget <= 0)
            {
                return bundle;
            }
        }
    }

    private static string Header(LogBundleInfo info, string? note)
    {
        // A live login takes precedence over the expired flag.
        var account = info.LoggedIn ? "ログイン中" : info.LoginExpired ? "ログインが切れた" : "ログインしていない";
        var text = new StringBuilder()
            .AppendLine("MicPen のログ")
            .AppendLine($"版: {info.AppVersion}")
            .AppendLine($"OS: {info.Os}")
            .AppendLine($"作成: {info.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)}")
            .AppendLine($"アカウント: {info.Email ?? "なし"}（{account}）")
            .AppendLine($"待機: {(info.StandbyOn ? "している" : "していない")}")
            .AppendLine($"押して話す: {(info.HoldToTalk ? info.TalkKey : "使わない")}")
            .AppendLine($"マイク: {info.Microphone ?? "既定"}{(info.BluetoothMic ? "（Bluetooth の通話用）" : "")}")
            .AppendLine($"声の判定: {info.VoiceSensitivity}")
            .AppendLine($"仕事: {(info.Job.Length > 0 ? info.Job : AppSettings.NoJobName)}")
            .AppendLine($"文体: {(info.Style.Length > 0 ? info.Style : AppSettings.NoStyleName)}")
            .AppendLine($"聞き取りのヒント: {info.Vocabulary} 語、定型文: {info.Snippets} 件")
            .AppendLine($"サーバー: {info.ServerUrl ?? "既定"}");
        if (!string.IsNullOrWhiteSpace(note))
        {
            text.AppendLine($"問い合わせ: {note.Trim()}");
        }

        return text.ToString();
    }

    /// <summary>新しいログから、合わせて budget バイトまで。並びは古い順に戻す</summary>
    private static List<byte[]> NewestLogs(IReadOnlyList<FileInfo> files, long budget)
    {
        var pieces = new List<byte[]>();
        foreach (var file in files)
        {
            var title = Encoding.UTF8.GetBytes($"\n===== {file.Name} =====\n");
            // Stops once not even a file's title fits in what is left.
            if (budget <= title.Length)
            {
                break;
            }

            // Inserting at index 0 reverses the newest-first file order into oldest-first output.
            // The title is inserted after its text, so it lands in front of it.
            var text = ReadTail(file.FullName, budget - title.Length, out var cut);
            pieces.Insert(0, text);
            pieces.Insert(0, title);
            budget -= title.Length + text.Length;
            if (cut)
            {
                // 途中で切ったら、それより古いログは間があくので入れない
                break;
            }
        }

        return pieces;
    }

    /// <summary>ファイルの終わりから max バイトまで。途中で切るときは、切れた行を落とす</summary>
    private static byte[] ReadTail(string path, long max, out bool cut)
    {
        // 書いている最中のログも読む
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var length = stream.Length;
        var start = Math.Max(0, length - max);
        stream.Seek(start, SeekOrigin.Begin);
        var bytes = new byte[length - start];
        // Only the length measured above is read; anything appended after that is left out.
        stream.ReadExactly(bytes);
        cut = start > 0;
        if (!cut)
        {
            return bytes;
        }

        // Drops everything through the first newline so the piece starts on a whole line. A tail
        // with no newline keeps nothing, though its title is still added.
        var newline = Array.IndexOf(bytes, (byte)'\n');
        return newline < 0 ? [] : bytes[(newline + 1)..];
    }

    private static byte[] Compress(byte[] header, List<byte[]> pieces)
    {
        using var output = new MemoryStream();
        // The gzip stream is disposed before ToArray so its final block is flushed into output.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
        {
            gzip.Write(header);
            foreach (var piece in pieces)
            {
                gzip.Write(piece);
            }
        }

        return output.ToArray();
    }
}
