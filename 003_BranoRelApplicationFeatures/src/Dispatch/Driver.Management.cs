/*
 * Declares driver records: a read model, a save payload without an Id, and a MediatR query
 * returning a read-only driver list.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Dispatch
{
    public record DriverDto(Guid Id, string Name, string? PhoneNumber, string? LicenseNumber, bool IsActive);

    /// <summary>
    /// IsActive defaults to true when omitted.
    /// </summary>
    public record SaveDriverRequest(
        string Name,
        string? PhoneNumber,
        string? LicenseNumber,
        bool IsActive = true
    );

    public record GetDriversQuery(Guid CompanyId, bool ActiveOnly = false)
        : IRequest<IReadOnlyList<DriverDto>>,
            ICompanyScopedRequest;
}
