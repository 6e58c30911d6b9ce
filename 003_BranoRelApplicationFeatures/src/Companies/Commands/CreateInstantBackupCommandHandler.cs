using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Security;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Companies.Queries;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// "Take a backup now" – runs an immediate, inline export of the company's data.
/// Builds the export with the <see cref="ExportCompanyBackupQuery"/> handler and persists it as a
/// <c>.zip</c> archive protected by the backup password described below. Returns metadata about the
/// stored archive.
///
/// <para>
/// COMPANY RESOLUTION – the company comes from the request (<c>CompanyId</c>).
/// </para>
///
/// <para>
/// DIRECTORY RULE – writes go to the directory a <see cref="ScheduledBackupConfiguration"/> stores in
/// its <c>StoragePath</c>. When no schedule (or no storage path) exists, the archive is written to
/// <c>App_Data/Backups/&lt;CompanyId&gt;</c> under the content root.
/// </para>
///
/// <para>
/// PASSWORD – the schedule's stored <c>BackupPassword</c> is used; without one, the archive is sealed
/// with the fallback password "connect".
/// </para>
/// </summary>
public class CreateInstantBackupCommandHandler : IRequestHandler<CreateInstantBackupCommand, ScheduledBackupFileDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;
    private readonly IWebHostEnvironment _env;

    public CreateInstantBackupCommandHandler(IApplicationDbContext db, IMediator mediator, IWebHostEnvironment env)
    {
        _db = db;
        _mediator = mediator;
        _env = env;
    }

    public async Task<ScheduledBackupFileDto> Handle(CreateInstantBackupCommand request, CancellationToken cancellationToken)
    {
        // Checked first, so an unknown company throws before a log row is written.
        if (await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken) is null)
        {
            throw new NotFoundException(nameof(BranoRel.Domain.Entities.Accounting.Company), request.CompanyId);
        }

        // ── Directory resolution rule ─────────────────────────────────────────────
        // The company's configured schedule wins: its StoragePath is used as is. Otherwise the
        // archive goes to App_Data/Backups/<companyId> under the content root.
        ScheduledBackupConfiguration? config = await _db.ScheduledBackupConfigurations
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);

        // A blank or whitespace-only StoragePath counts as absent and falls back to the
        // content-root folder.
        string backupDir = config is not null && !string.IsNullOrWhiteSpace(config.StoragePath)
            ? config.StoragePath
            : Path.Combine(_env.ContentRootPath, "App_Data", "Backups", request.CompanyId.ToString());

        // Saved before the export so the attempt is recorded up front. Both the success and the
        // failure path update this same row.
        var log = new ScheduledBackupLog(request.CompanyId, "Manual");
        _db.ScheduledBackupLogs.Add(log);
        await _db.SaveChangesAsync(cancellationToken);

        try
        {
            CompanyBackupDto dto = await _mediator.Send(new ExportCompanyBackupQuery(request.CompanyId), cancellationToken);

            // ── Password rule ─────────────────────────────────────────────────────
            // The schedule's own BackupPassword comes first; "connect" is the fallback when there is none.
            string zipPassword = config?.BackupPassword ?? "connect";

            (string filePath, long sizeBytes) = await BackupZipService.CreateZippedBackupAsync(
                dto,
                zipPassword,
                backupDir,
                null,
                cancellationToken);

            // Only the file name is recorded in the log and the schedule, never the full directory
            // path.
            string fileName = Path.GetFileName(filePath);

            log.Complete(fileName, sizeBytes);
            // Without a schedule, the outcome is kept on the log row alone.
            if (config is not null)
            {
                config.RecordOutcome("Success", fileName, sizeBytes, null);
            }

            await _db.SaveChangesAsync(cancellationToken);

            // CreatedAtUtc is taken after saving, so it can trail the file's write time slightly.
            return new ScheduledBackupFileDto(
                FileName: fileName,
                FileSizeBytes: sizeBytes,
                CreatedAtUtc: DateTime.UtcNow,
                TriggerType: "Manual");
        }
        catch (Exception ex)
        {
            // The failure is persisted before rethrowing, and the bare throw keeps the original
            // stack trace.
            log.Fail(ex.Message);
            if (config is not null)
            {
                config.RecordOutcome("Failed", null, null, ex.Message);
            }

            await _db.SaveChangesAsync(cancellationToken);
            throw;
        }
    }
}
