using System.Linq;
using BranoRel.Application.Features.Vouchers.Returns;
using BranoRel.Domain.Entities.Accounting;

namespace ElraTro.Desktop.App.ViewModels
{
    /// <summary>
    /// One credit reference as the register shows it: its kind, amounts, source bill and the
    /// vouchers it was used on.
    /// </summary>
    public sealed class CreditReferenceRow
    {
        public CreditReferenceRow(CreditReferenceDto dto) => Dto = dto;

        public CreditReferenceDto Dto { get; }

        /// <summary>
        /// Any kind other than Exchange is shown as a sales return.
        /// </summary>
        public string Kind => Dto.Kind == CreditReferenceKind.Exchange ? "Exchange" : "Sales return";
        public string Number => Dto.Number;
        /// <summary>
        /// Day first, for example 05-03-2024.
        /// </summary>
        public string Date => Dto.Date.ToString("dd-MM-yyyy");
        public string Customer => Dto.CustomerName ?? "";
        public decimal Amount => Dto.Amount;
        public decimal Used => Dto.Used;
        public decimal Available => Dto.Available;
        /// <summary>
        /// Blank when the reference has no source bill, so the column stays empty instead of
        /// showing a dangling prefix.
        /// </summary>
        public string Source => Dto.SourceInvoiceNumber is null ? "" : "from bill " + Dto.SourceInvoiceNumber;
        /// <summary>
        /// Voucher numbers joined with commas, in usage order; blank when the reference was never
        /// used.
        /// </summary>
        public string UsedOn => string.Join(", ", Dto.Usages.Select(u => u.VoucherNumber));
    }
}
