/*
 * Holds the records passed around for login polling, account state and usage, plus an exception
 * that tags server failures with a kind, HTTP status, code and optional retry delay. UsageStatus
 * turns second counts into the points shown to users.
 */
using System.Net.Http;
using System.Text.Json;

namespace MicPen.Core;

public sealed record SocialLoginPoll(string Status, LoginResult? Result = null, string? Message = null);

public sealed record AccountStatus(
    string Email,
    bool Active,
    string Status,
    DateTimeOffset? CurrentPeriodEnd,
    UsageStatus? Usage = null,
    string Plan = "",
    DateTimeOffset? CancelAt = null);

public sealed record UsageStatus(double MonthSeconds, double MonthLimitSeconds, double DaySeconds, double DayLimitSeconds)
{
    public const double SecondsPerPoint = 60.0;

    public string MonthText
    {
        get
        {
            var limitPoints = Math.Round(MonthLimitSeconds / SecondsPerPoint);
            // Rounds up to tenths of a point, i.e. 6-second steps, and the 1e-9 keeps exact
            // multiples from bumping up. Example: limit 36000, used 100 gives ceil(5983.33)=5984,
            // so 598.4. Overuse clamps to 0.
            var remainingPoints = Math.Max(0, Math.Ceiling((MonthLimitSeconds - MonthSeconds) / 6 - 1e-9) / 10);
            return $"残り {remainingPoints.ToString("#,0.0", System.Globalization.CultureInfo.InvariantCulture)} / {limitPoints.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)} ポイント";
        }
    }
}
public sealed record RealtimeKey(string Value, DateTimeOffset ExpiresAt);

public sealed class ServerException : Exception
{
    /// <summary>
    /// userMessage becomes the exception's Message, so it is the text shown to users.
    /// </summary>
    public ServerException(ServerErrorKind kind, string userMessage, int status = 0, string? code = null, TimeSpan? retryAfter = null, Exception? inner = null)
        : base(userMessage, inner)
    {
        Kind = kind;
        Status = status;
        Code = code;
        RetryAfter = retryAfter;
    }

    public ServerErrorKind Kind { get; }
    public int Status { get; }
    public string? Code { get; }
    public TimeSpan? RetryAfter { get; }
}
