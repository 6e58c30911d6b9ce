using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Printing;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Printing.Commands;

/// <summary>Makes one invoice layout the default for the chosen voucher flags (Sales / Purchase / POS + Receipt / Payment / Other), and optionally dedicates it to particular documents (<c>Documents</c> — bill, receipt, quotation, …). Dedicating a document takes it off any other layout of the company; assigning a flag moves it off the other layout that held it. The receipt/payment/other flags are optional; <c>null</c> keeps the layout's current value. Idempotent — fine to call again with the same template id.</summary>
public record SetDefaultInvoicePrintTemplateCommand(
    Guid CompanyId, Guid TemplateId, bool Sales, bool Purchase, bool Pos,
    bool? Receipt = null, bool? Payment = null, bool? Other = null, IReadOnlyList<string>? Documents = null) : IRequest<Unit>, ICompanyScopedRequest;

public class SetDefaultInvoicePrintTemplateCommandHandler : IRequestHandler<SetDefaultInvoicePrintTemplateCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    public SetDefaultInvoicePrintTemplateCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<Unit> Handle(SetDefaultInvoicePrintTemplateCommand request, CancellationToken ct)
    {
        var target = await _db.InvoicePrintTemplates.FirstOrDefaultAsync(t => t.Id == request.TemplateId && t.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(InvoicePrintTemplate), request.TemplateId);

        // A null flag falls back to the layout's stored value, so an omitted receipt flag that is
        // already true still takes that flag off other layouts below.
        var receipt = request.Receipt ?? target.IsDefaultForReceipt;
        var payment = request.Payment ?? target.IsDefaultForPayment;
        var other = request.Other ?? target.IsDefaultForOther;
        // Taking each flag being set here away from the other layouts that hold it.
        if (request.Sales || request.Purchase || request.Pos || receipt || payment || other)
        {
            // Loads only layouts holding at least one flag being set here; a request setting no
            // flag skips this query.
            var others = await _db.InvoicePrintTemplates
                .Where(t => t.CompanyId == request.CompanyId && t.Id != request.TemplateId &&
                            ((request.Sales && t.IsDefaultForSales) || (request.Purchase && t.IsDefaultForPurchase) || (request.Pos && t.IsDefaultForPos)
                             || (receipt && t.IsDefaultForReceipt) || (payment && t.IsDefaultForPayment) || (other && t.IsDefaultForOther)))
                .ToListAsync(ct);
            foreach (var t in others)
            {
                // Each flag stays on the other layout unless this request claims it, e.g. a
                // request for Sales only leaves that layout's Purchase and Pos as they were.
                t.SetDefaultFlags(
                    sales: !request.Sales && t.IsDefaultForSales,
                    purchase: !request.Purchase && t.IsDefaultForPurchase,
                    pos: !request.Pos && t.IsDefaultForPos);
                t.SetVoucherDefaultFlags(
                    receipt: !receipt && t.IsDefaultForReceipt,
                    payment: !payment && t.IsDefaultForPayment,
                    other: !other && t.IsDefaultForOther);
            }
        }

        // Moving document dedications: a document is the property of at most one layout (of this company).
        if (request.Documents is not null)
        {
            // Names are trimmed and compared ignoring case; a null entry counts as an empty name
            // and is rejected unless an empty name is in the list.
            var bad = request.Documents.Where(d => !InvoicePrintTemplate.OwnDocuments.Contains(d?.Trim() ?? "", StringComparer.OrdinalIgnoreCase)).ToList();
            if (bad.Count > 0)
                throw new BranoRel.Shared.Exceptions.ValidationAppException(new Dictionary<string, string[]> { ["Documents"] = new[] { $"Not a document that can have its own profile: {string.Join(", ", bad)}. Choose from {string.Join(", ", InvoicePrintTemplate.OwnDocuments)}." } });
            // An empty list is accepted and clears this layout's documents; then nothing is taken
            // from the others.
            target.SetDefaultDocuments(request.Documents);
            // Reads back what the layout stored rather than the raw request, so the comparison
            // below uses the stored form of each name.
            var taken = target.DefaultDocuments();
            if (taken.Count > 0)
            {
                var others = await _db.InvoicePrintTemplates
                    .Where(t => t.CompanyId == request.CompanyId && t.Id != request.TemplateId && t.DefaultForDocuments != null)
                    .ToListAsync(ct);
                foreach (var t in others)
                {
                    // Only layouts that lose a document are rewritten; unchanged ones are not
                    // touched.
                    var rest = t.DefaultDocuments().Where(d => !taken.Contains(d)).ToList();
                    if (rest.Count != t.DefaultDocuments().Count) t.SetDefaultDocuments(rest);
                }
            }
        }

        // The target's flags are written last, after the other layouts have given theirs up, and
        // the single save below writes every change together.
        target.SetDefaultFlags(request.Sales, request.Purchase, request.Pos);
        target.SetVoucherDefaultFlags(receipt, payment, other);
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
