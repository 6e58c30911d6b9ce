/*
 * Creates or updates a company's scheduled backup configuration, then returns it by re-querying.
 * The handler first confirms the company exists. It then looks up the configuration by company id.
 * If none exists, it constructs one with null as the final argument and adds it. Otherwise it
 * updates the settings and passes the configuration's existing StoragePath back unchanged. After
 * saving, it sends GetScheduledBackupConfigQuery through the mediator, so the returned DTO is
 * whatever that query produces.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Commands;

public record UpdateScheduledBackupConfigCommand(
    Guid CompanyId,
    bool IsEnabled,
    string BackupTime,
    string BackupPassword,
    int RetentionDays
) : IRequest<Dtos.ScheduledBackupConfigDto>, ICompanyScopedRequest;

public class UpdateScheduledBackupConfigCommandHandler : IRequestHandler<UpdateScheduledBackupConfigCommand, Dtos.ScheduledBackupConfigDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;

    public UpdateScheduledBackupConfigCommandHandler(IApplicationDbContext db, IMediator mediator)
    {
        _db = db;
        _mediator = mediator;
    }

    public async Task<Dtos.ScheduledBackupConfigDto> Handle(UpdateScheduledBackupConfigCommand request, CancellationToken cancellationToken)
    {
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);
        // A missing company throws NotFoundException before any configuration is read or created.
        if (company == null) throw new NotFoundException("Company", request.CompanyId);

        var existingConfig = await _db.ScheduledBackupConfigurations
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);

        if (existingConfig == null)
        {
            existingConfig = new ScheduledBackupConfiguration(
                request.CompanyId,
                request.IsEnabled,
                request.BackupTime,
                request.BackupPassword,
                request.RetentionDays,
                null
            );
            _db.ScheduledBackupConfigurations.Add(existingConfig);
        }
        else
        {
            existingConfig.UpdateSettings(
                request.IsEnabled,
                request.BackupTime,
                request.BackupPassword,
                request.RetentionDays,
                existingConfig.StoragePath
            );
        }

        await _db.SaveChangesAsync(cancellationToken);

        // The query is sent only after the save completes, and its result is returned as the
        // response instead of mapping the entity here.
        return await _mediator.Send(new Queries.GetScheduledBackupConfigQuery(request.CompanyId), cancellationToken);
    }
}
