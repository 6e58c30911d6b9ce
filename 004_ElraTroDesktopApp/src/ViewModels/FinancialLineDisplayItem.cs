using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.ViewModels
{
    public record FinancialLineDisplayItem(
        string Name,
        int Level,
        string OpeningBalance,
        string Debit,
        string Credit,
        string ClosingBalance,
        Guid? LedgerId = null,
        bool IsHeader = false,
        bool IsTotal = false,
        Guid? GroupId = null,
        bool CanExpand = false,
        bool IsExpanded = false,
        bool IsDifference = false)
    {
        /// <summary>
        /// Headers indent 24 per level; other rows get 28 more to clear the chevron slot headers
        /// reserve. At level 2, a header sits at 48 and a ledger at 76.
        /// </summary>
        public Avalonia.Thickness Indent => new(IsHeader ? Level * 24 : Level * 24 + 28, 0, 0, 0);

        /// <summary>
        /// The name cell, spelled once for both report grids. Expansion is shown
        /// by a separate chevron slot, so the name itself is left as it is.
        /// </summary>
        public string DisplayName => Name;
        /// <summary>Collapsed expandable groups show the right-pointing chevron.</summary>
        public bool ShowChevronRight => CanExpand && !IsExpanded;
        /// <summary>Expanded groups show the down-pointing chevron.</summary>
        public bool ShowChevronDown => CanExpand && IsExpanded;
        /// <summary>Only group headers lay the slot down — detail and total
        /// rows get none.</summary>
        public bool ShowChevronSlot => IsHeader;

        /// <summary>
        /// Totals and top-level headers are bold, deeper headers semibold, detail rows regular.
        /// </summary>
        public FontWeight Weight => (IsTotal || (IsHeader && Level == 0)) ? FontWeight.Bold : (IsHeader ? FontWeight.SemiBold : FontWeight.Regular);
        /// <summary>
        /// Kept equal to Weight so the amounts carry the same emphasis as the name.
        /// </summary>
        public FontWeight AmountWeight => (IsTotal || (IsHeader && Level == 0)) ? FontWeight.Bold : (IsHeader ? FontWeight.SemiBold : FontWeight.Regular);

        /// <summary>A ledger row (other than the difference row) shows its name as a link.</summary>
        public bool IsLedger => LedgerId is not null && !IsDifference;
        /// <summary>
        /// The difference row is muted even when it carries a ledger id, so it never reads as a
        /// link.
        /// </summary>
        public IBrush NameBrush => IsDifference ? ReportInk.Muted : (IsLedger ? ReportInk.Link : ReportInk.Text);
        public FontStyle Style => IsDifference ? FontStyle.Italic : FontStyle.Normal;
    }
}
