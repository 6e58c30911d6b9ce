/*
 * Pairs a value with a label, and string conversion yields only the label.
 */
namespace ElraTro.Desktop.App.ViewModels;

public sealed record ChoiceItem<T>(T Value, string Label)
{
    public override string ToString() => Label;
}
