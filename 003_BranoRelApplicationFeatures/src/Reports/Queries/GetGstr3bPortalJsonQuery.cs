/*
 * Answers a GSTR-3B portal-JSON request by passing the same company, period and optional GSTIN to
 * GetGstr3bReturnQuery through MediatR. The resulting return then goes to
 * GstPortalExportConverter.ToGstnPayload. The handler computes nothing itself, so every figure in
 * the payload comes from the return query and the converter.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>GSTR-3B as GSTN portal JSON, the GSTR-3B return converted as GSTR-1's portal JSON is.</summary>
public record GetGstr3bPortalJsonQuery(
    Guid CompanyId, DateOnly FromDate, DateOnly ToDate, string? Gstin = null)
    : IRequest<Gstr3bPortalPayloadDto>, ICompanyScopedRequest;

public class GetGstr3bPortalJsonQueryHandler
    : IRequestHandler<GetGstr3bPortalJsonQuery, Gstr3bPortalPayloadDto>
{
    private readonly IMediator _mediator;
    public GetGstr3bPortalJsonQueryHandler(IMediator mediator) => _mediator = mediator;

    public async Task<Gstr3bPortalPayloadDto> Handle(GetGstr3bPortalJsonQuery request, CancellationToken cancellationToken)
    {
        var report = await _mediator.Send(
            new GetGstr3bReturnQuery(request.CompanyId, request.FromDate, request.ToDate, request.Gstin),
            cancellationToken);
        return GstPortalExportConverter.ToGstnPayload(report);
    }
}
