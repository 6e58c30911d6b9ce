/*
 * Pairs a code with a label; its text form is the label alone.
 */
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public sealed record CodeLabel(string Code, string Label)
{
    public override string ToString() => Label;
}
