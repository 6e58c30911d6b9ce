using Avalonia.Data.Converters;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Shared value converters for the E-Compliance screens.</summary>
public static class EComplianceConverters
{
    /// <summary>
    /// Only true gives "done ✓"; false and non-bool values fall back to "to do".
    /// </summary>
    public static readonly IValueConverter DoneText = new FuncValueConverter<bool, string>(done => done ? "done ✓" : "to do");
}
