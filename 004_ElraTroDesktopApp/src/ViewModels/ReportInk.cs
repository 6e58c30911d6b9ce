using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ElraTro.Desktop.App.ViewModels
{
    /// <summary>
    /// Shared brushes for report rows — kept beside the row models so each
    /// report file stays focused on its own numbers.
    /// </summary>
    internal static class ReportInk
    {
        /// <summary>Default text ink.</summary>
        public static readonly IBrush Text = new SolidColorBrush(Color.Parse("#212121"));
        /// <summary>Muted text ink.</summary>
        public static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#757575"));
        /// <summary>A ledger name reads as a link.</summary>
        public static readonly IBrush Link = new SolidColorBrush(Color.Parse("#2F6FE4"));
        /// <summary>Net profit row.</summary>
        public static readonly IBrush Profit = new SolidColorBrush(Color.Parse("#2E7D32"));
        /// <summary>Net loss row.</summary>
        public static readonly IBrush Loss = new SolidColorBrush(Color.Parse("#D32F2F"));
    }
}
