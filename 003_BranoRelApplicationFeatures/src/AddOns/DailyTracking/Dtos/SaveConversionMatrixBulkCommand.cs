/*
 * Defines a company-scoped MediatR request that saves many item conversion-matrix entries in one
 * call.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Dtos
{
    public record SaveConversionMatrixBulkCommand(Guid CompanyId, List<SaveItemConversionMatrixInput> Items) : IRequest<List<ItemConversionMatrixItemDto>>, ICompanyScopedRequest;
}
