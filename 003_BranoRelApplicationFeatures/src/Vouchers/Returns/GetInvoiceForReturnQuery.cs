using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// One posted sales invoice of the company, opened for a return: by id, or by number when the id
/// is null. Each line shows what was billed, what has already come back and what still can.
/// </summary>
public sealed record GetInvoiceForReturnQuery(Guid CompanyId, Guid? VoucherId, string? Number = null)
    : IRequest<InvoiceForReturnDto>, ICompanyScopedRequest;

public sealed class GetInvoiceForReturnQueryHandler : IRequestHandler<GetInvoiceForReturnQuery, InvoiceForReturnDto>
{
    private readonly IApplicationDbContext _db;
    public GetInvoiceForReturnQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<InvoiceForReturnDto> Handle(GetInvoiceForReturnQuery request, CancellationToken ct)
    {
        var invoice = await ReturnMath.LoadInvoiceAsync(_db, request.CompanyId, request.VoucherId, request.Number, ct);
        var bill = await ReturnMath.AnalyseAsync(_db, request.CompanyId, invoice, ct);
        return bill.ToDto();
    }
}
