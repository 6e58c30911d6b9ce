/*
 * Pairs a stored value with a label, and ToString returns the label.
 */
namespace ElraTro.Desktop.App.ViewModels;

public sealed record ReportOption(string Value, string Label)
{
    public override string ToString() => Label;
}
