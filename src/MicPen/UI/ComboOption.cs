/*
 * Pairs a value with its label; ToString returns the label for display.
 */
namespace MicPen.UI;

public sealed record ComboOption(object Value, string Label)
{
    public override string ToString() => Label;
}
