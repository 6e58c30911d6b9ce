/*
 * Immutable records hold picker choices, bill lines and payments as display values, with quantity
 * and GST as preformatted text.
 */
namespace ElraTro.Desktop.App.ViewModels;

public record PickerItem(Guid Id, string Name)
{
    /// <summary>
    /// Controls that render items via ToString show only Name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record PosBillViewLine(
    int No,
    string Item,
    string? Note,
    string Quantity,
    decimal Rate,
    string Gst,
    decimal Amount)
{
    /// <summary>
    /// A whitespace-only note counts as none.
    /// </summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}

public sealed record PosBillViewPayment(string Mode, decimal Amount);
