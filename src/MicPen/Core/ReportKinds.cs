/*
 * Defines three fixed report-kind strings and nine server error kinds; neither carries logic.
 */
namespace MicPen.Core;

public static class ReportKinds
{
    /// <summary>
    /// Const strings are inlined into callers when compiled.
    /// </summary>
    public const string CreditExhausted = "credit_exhausted";
    public const string InvalidApiKey = "invalid_api_key";
    public const string Other = "other";
}

public enum ServerErrorKind
{
    BadRequest,
    Unauthorized,
    NotSubscribed,
    QuotaExceeded,
    TooLarge,
    TooManyRequests,
    Unavailable,
    Network,
    Unexpected,
}
