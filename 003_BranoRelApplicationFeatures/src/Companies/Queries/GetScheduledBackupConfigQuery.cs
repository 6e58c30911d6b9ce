/*
 * Returns a company's scheduled backup settings together with its recent backup files. The handler
 * first confirms the company exists, then reads the optional configuration row without tracking.
 * It lists files from a folder chosen from that row, the content root path and the company id.
 * When no row exists it returns fixed defaults, still carrying the listed files.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Queries;

public record GetScheduledBackupConfigQuery(Guid CompanyId) : IRequest<ScheduledBackupConfigDto>, ICompanyScopedRequest;

public class GetScheduledBackupConfigQueryHandler
    : IRequestHandler<GetScheduledBackupConfigQuery, ScheduledBackupConfigDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IWebHostEnvironment _env;

    public GetScheduledBackupConfigQueryHandler(IApplicationDbContext db, IWebHostEnvironment env)
    {
        _db = db;
        _env = env;
    }

    public async Task<ScheduledBackupConfigDto> Handle(GetScheduledBackupConfigQuery request, CancellationToken cancellationToken)
    {
        var companyExists = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);
        // Only existence is checked here; the loaded company entity is not used afterwards.
        if (companyExists is null)
            throw new NotFoundException("Company", request.CompanyId);

        var config = await _db.ScheduledBackupConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);

        // Files are listed before the null check so both return paths report recent backups; the
        // configuration, possibly null, is passed to Folder as is.
        var files = ScheduledBackupFiles.List(
            ScheduledBackupFiles.Folder(config, _env.ContentRootPath, request.CompanyId),
            request.CompanyId,
            20);

        // Defaults for a company with no saved configuration: disabled, 23:00, 30-day retention,
        // no custom password and no last-run details.
        if (config is null)
            return new ScheduledBackupConfigDto(
                CompanyId: request.CompanyId,
                IsEnabled: false,
                BackupTime: "23:00",
                HasCustomPassword: false,
                RetentionDays: 30,
                LastBackupTime: null,
                LastBackupStatus: null,
                LastErrorMessage: null,
                LastBackupFile: null,
                LastBackupSizeBytes: null,
                RecentBackups: files);

        return new ScheduledBackupConfigDto(
            CompanyId: config.CompanyId,
            IsEnabled: config.IsEnabled,
            BackupTime: config.BackupTime,
            HasCustomPassword: !string.IsNullOrWhiteSpace(config.BackupPassword),
            RetentionDays: config.RetentionDays,
            LastBackupTime: config.LastBackupTime,
            LastBackupStatus: config.LastBackupStatus,
            LastErrorMessage: config.LastErrorMessage,
            LastBackupFile: config.LastBackupFile,
            LastBackupSizeBytes: config.LastBackupSizeBytes,
            RecentBackups: files);
    }
}
