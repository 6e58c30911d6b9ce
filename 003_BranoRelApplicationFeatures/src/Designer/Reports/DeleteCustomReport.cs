/*
 * Removes one saved custom report of a company, and fails with a not-found error when no report
 * with that id belongs to that company.
 */
namespace BranoRel.Application.Features.Designer.Reports;

using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Reports;
using BranoRel.Shared.Exceptions;

/// <summary>Deletes one custom report of the company.</summary>
public record DeleteCustomReportCommand(Guid CompanyId, Guid ReportId) : IRequest, ICompanyScopedRequest;

public class DeleteCustomReportCommandHandler : IRequestHandler<DeleteCustomReportCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteCustomReportCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(DeleteCustomReportCommand request, CancellationToken ct)
    {
        // Matching on both the id and the company means a report id from another company is
        // reported as not found rather than deleted.
        var entity = await _db.CustomReports.FirstOrDefaultAsync(x => x.Id == request.ReportId && x.CompanyId == request.CompanyId, ct)
                     ?? throw new NotFoundException(nameof(CustomReport), request.ReportId);
        _db.CustomReports.Remove(entity);
        // Remove only marks the row, and the delete reaches the database here.
        await _db.SaveChangesAsync(ct);
    }
}
