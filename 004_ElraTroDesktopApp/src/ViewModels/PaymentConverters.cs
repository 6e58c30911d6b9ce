/*
 * Holds shared bool-to-brush converters for XAML bindings; true selects the warning colors and
 * false the default ones.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Converters մի տեղ նույնական կարգավորելու համար (XAML-ի FuncValueConverter-ների համախմբում)։</summary>
public static class PaymentConverters
{
    /// <summary>
    /// Brush.Parse runs on every conversion, so each binding update builds a new brush.
    /// </summary>
    public static readonly IValueConverter WarnBg = new FuncValueConverter<bool, IBrush>(w => Brush.Parse(w ? "#FFFBEB" : "#EFF6FF"));
    /// <summary>
    /// Bind it to the same bool as WarnBg so the border and background stay matched.
    /// </summary>
    public static readonly IValueConverter WarnBorder = new FuncValueConverter<bool, IBrush>(w => Brush.Parse(w ? "#FCD34D" : "#BFDBFE"));
}
