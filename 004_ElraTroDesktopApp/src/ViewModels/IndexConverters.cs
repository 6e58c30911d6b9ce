/*
 * Maps an integer source, such as a selected tab index, to a boolean by comparing it with the
 * binding parameter. Writes the parameter back to the source only when the target becomes true.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace ElraTro.Desktop.App.ViewModels;

public static class IndexConverters
{
    /// <summary>True when the source int equals the converter parameter (both int and string supported).</summary>
    public static readonly IValueConverter Is = new IndexIsConverter();

    private sealed class IndexIsConverter : IValueConverter
    {
        private static int? Param(object? p) => p switch
        {
            int i => i,
            string s when int.TryParse(s, out var i) => i,
            _ => null,
        };

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is int i && Param(parameter) is int t && i == t;

        /// <summary>
        /// False returns DoNothing, so a control switching off leaves the source index unchanged.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true && Param(parameter) is int t ? t : BindingOperations.DoNothing;
    }
}
