/*
 * Sends a recorded clip for transcription through MicPenServer. The request is a multipart form
 * holding a WAV file plus optional language, prompt and keyword fields. Server errors are turned
 * into TranscriptionException carrying text meant for the user. An insufficient_quota code is
 * mapped to a fixed message, and its detail is kept in a static field; the check and report
 * helpers are public and static, usable without an instance. The HttpClient given to the
 * constructor is not stored.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using MicPen.Audio;
using MicPen.Core;

namespace MicPen.Transcription;

/// <summary>
/// 音声をまとめて文字にする。OpenAI の文字起こしへは MicPen サーバーの中継で送る。
/// クレジット切れの扱いもここに集め、リアルタイム変換と同じ文言で知らせる。
/// </summary>
public sealed class OpenAiTranscriber
{
    private const int SampleRate = 16000;
    /// <summary>OpenAI のクレジットが切れたときのエラーコード</summary>
    private const string OutOfCreditsCode = "insufficient_quota";
    private const string OutOfCreditsMessage = "音声入力が一時的に使えません。管理者にお問い合わせください。";

    private static volatile string? lastOutOfCreditsDetail;

    /// <summary>最後にクレジット切れになったときの中身（管理者への知らせに添える）</summary>
    public static string? LastOutOfCreditsDetail => lastOutOfCreditsDetail;

    /// <param name="http">MicPen サーバーと同じ送り手。送るのは <see cref="MicPenServer"/> なので、ここでは使わない。</param>
    public OpenAiTranscriber(HttpClient http)
    {
    }

    /// <summary>音声を WAV にしてサーバーへ送り、文字にしてもらう。失敗は利用者向けの文言の <see cref="TranscriptionException"/> にする</summary>
    public async Task<string> TranscribeAsync(AudioClip clip, MicPenServer server, string token,
        TranscriptionContext context, CancellationToken cancellationToken)
    {
        // Disposing the form also disposes the file and field contents added to it.
        using var form = BuildForm(clip, context);
        try
        {
            return await server.TranscribeAsync(token, form, cancellationToken);
        }
        catch (ServerException e)
        {
            // Only ServerException is converted; cancellation and other exceptions pass through
            // unchanged. For code insufficient_quota and message M, the stored detail is
            // "insufficient_quota M".
            var message = IsOutOfCredits(e.Code) ? ReportOutOfCredits(e.Code + " " + e.Message) : e.Message;
            throw new TranscriptionException(message, e);
        }
    }

    /// <summary>音声（WAV）と、言語・プロンプト・優先する語を multipart の形にする</summary>
    private static MultipartFormDataContent BuildForm(AudioClip clip, TranscriptionContext context)
    {
        var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(ToWav(clip.Samples));
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = Quote("file"),
            FileName = Quote("audio.wav"),
        };
        form.Add(file);

        // 言語の指定があるときだけ送る。
        if (!string.IsNullOrWhiteSpace(context.Language))
            AddField(form, "language", context.Language.Trim());
        // 空のプロンプトは送らない。
        if (context.Prompt?.Trim() is { Length: > 0 } prompt)
            AddField(form, "prompt", prompt);
        // Each keyword is sanitized, empty results are dropped, and exact duplicates after
        // sanitizing are removed; each survivor is sent as its own keywords field. For example, "
        // a\nb " and "a b" both become "a b" and are sent once.
        foreach (var keyword in context.Keywords.Select(SanitizeKeyword).Where(k => k.Length > 0).Distinct())
            AddField(form, "keywords", keyword);
        return form;
    }

    /// <summary>優先する語を送れる形に整える。改行や制御文字は空白にし、空白の続きは 1 つにする。空なら送らない</summary>
    public static string SanitizeKeyword(string keyword)
    {
        var text = new StringBuilder(keyword.Length);
        foreach (var c in keyword)
        {
            var space = char.IsWhiteSpace(c) || char.IsControl(c);
            // Whitespace or control characters at the start, or right after an emitted space, are
            // skipped. Tracing "\tfoo  bar\n": the tab is skipped, the first space is kept and the
            // second skipped, and the newline becomes a space that TrimEnd removes, giving "foo
            // bar".
            if (space && (text.Length == 0 || text[^1] == ' '))
                continue;
            text.Append(space ? ' ' : c);
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>OpenAI のクレジット切れを表すエラーコードか</summary>
    public static bool IsOutOfCredits(string? code) => code == OutOfCreditsCode;

    /// <summary>クレジット切れを記録し、利用者に見せる文言を返す</summary>
    public static string ReportOutOfCredits(string detail)
    {
        lastOutOfCreditsDetail = detail;
        Log.Warn("【管理者向け】OpenAI のクレジットが切れています: " + detail);
        return OutOfCreditsMessage;
    }

    /// <summary>16 kHz・16 bit・モノラルの WAV</summary>
    private static byte[] ToWav(short[] samples)
    {
        // The header is 44 bytes, and the RIFF size is the file length minus 8. For one second
        // (16000 samples) the data is 32000 bytes, the RIFF size 32036, and the array 32044 bytes
        // long.
        var dataBytes = samples.Length * sizeof(short);
        using var stream = new MemoryStream(44 + dataBytes);
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + dataBytes);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)1); // PCM
        writer.Write((short)1); // モノラル
        writer.Write(SampleRate);
        // Byte rate: 16000 × 2 = 32000 per second. The block align that follows is 2 bytes per
        // mono frame.
        writer.Write(SampleRate * sizeof(short));
        writer.Write((short)sizeof(short));
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataBytes);
        writer.Write(MemoryMarshal.AsBytes(samples.AsSpan()));
        writer.Flush();
        return stream.ToArray();
    }

    private static void AddField(MultipartFormDataContent form, string name, string value)
    {
        var content = new StringContent(value);
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = Quote(name) };
        form.Add(content);
    }

    /// <summary>
    /// Wraps the value in double quotes, so the header reads name="file".
    /// </summary>
    private static string Quote(string value) => "\"" + value + "\"";
}
