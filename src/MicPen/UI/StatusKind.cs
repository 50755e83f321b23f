/*
 * Five status kinds; None comes first, so it is the default value.
 */
namespace MicPen.UI;

public enum StatusKind
{
    None,
    Busy,
    Success,
    Warning,
    Error,
}
