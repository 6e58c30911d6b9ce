namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Represents a voucher filter group in the UI combo dropdown.</summary>
public sealed record VoucherFilterGroup(string Value, string Label, params string[] Categories)
{
    /// <summary>Displays the label in the combo dropdown.</summary>
    public override string ToString() => Label;
}
