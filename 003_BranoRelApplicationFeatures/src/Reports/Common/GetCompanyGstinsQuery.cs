using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// The option list for the GSTR-1/3B UI's <c>gstin</c> dropdown: the GSTINs the company
/// files under, with their GST state codes.
/// </summary>
public sealed record GetCompanyGstinsQuery(Guid CompanyId)
    : IRequest<List<GstinOptionDto>>, ICompanyScopedRequest;
