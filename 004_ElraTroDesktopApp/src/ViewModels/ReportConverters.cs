/*
 * Provides two converters that turn a SummaryTone into a solid brush. They differ only in the
 * fallback colour used for any other tone or for a value that is not a tone.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.ViewModels;

public static class ReportConverters
{
    public static readonly IValueConverter ToneToBrush = new ToneBrushConverter(false);
    public static readonly IValueConverter ToneToAccent = new ToneBrushConverter(true);

    private sealed class ToneBrushConverter : IValueConverter
    {
        /// <summary>
        /// Set once by the constructor; this chooses which fallback colour Convert uses.
        /// </summary>
        private readonly bool _accent;

        public ToneBrushConverter(bool accent) => _accent = accent;

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A new brush is built on every call, and input that is not a SummaryTone, including
            // null, gets the same fallback as an unmatched tone.
            return value is SummaryTone tone
                ? (tone switch
                {
                    SummaryTone.Positive => new SolidColorBrush(Color.Parse("#0B7F58")),
                    SummaryTone.Negative => new SolidColorBrush(Color.Parse("#C62828")),
                    SummaryTone.Warning => new SolidColorBrush(Color.Parse("#B7791F")),
                    _ => new SolidColorBrush(Color.Parse(_accent ? "#0571C7" : "#14213D")),
                })
                : new SolidColorBrush(Color.Parse(_accent ? "#0571C7" : "#14213D"));
        }

        /// <summary>
        /// The converters only work one way, so a value from the target never changes the source.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
    }
}
