using Avalonia.Data.Converters;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Bindings the view needs that don't belong on a view model.</summary>
public static class AmountConverters
{
    /// <summary>True for an amount above zero.</summary>
    public static readonly IValueConverter IsPositive =
        new FuncValueConverter<decimal, bool>(v => v > 0);
}
