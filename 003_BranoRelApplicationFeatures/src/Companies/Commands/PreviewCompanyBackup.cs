/*
 * Opens an encrypted company backup and reports what it contains without restoring anything. The
 * validator rejects an empty payload. The handler decrypts the payload, reads only the existing
 * company names, and builds a result with the backup's company details and a count for each data
 * section. It also reports whether the backup's company name already exists and suggests a free
 * alternative name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Common.Security;

namespace BranoRel.Application.Features.Companies.Commands;

public record PreviewCompanyBackupCommand(string BackupPayload, string Password = "connect") : IRequest<PreviewCompanyBackupResultDto>;

public class PreviewCompanyBackupCommandValidator : AbstractValidator<PreviewCompanyBackupCommand>
{
    public PreviewCompanyBackupCommandValidator()
    {
        RuleFor(x => x.BackupPayload).NotEmpty().WithMessage("Backup file content is required.");
    }
}

public class PreviewCompanyBackupCommandHandler : IRequestHandler<PreviewCompanyBackupCommand, PreviewCompanyBackupResultDto>
{
    private readonly IApplicationDbContext _db;

    public PreviewCompanyBackupCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<PreviewCompanyBackupResultDto> Handle(PreviewCompanyBackupCommand request, CancellationToken cancellationToken)
    {
        // A blank or whitespace-only password falls back to the same default as the record's
        // optional parameter, so callers that send an empty field still decrypt.
        var actualPassword = string.IsNullOrWhiteSpace(request.Password) ? "connect" : request.Password;
        var backup = BackupEncryptionHelper.DecryptBackup(request.BackupPayload, actualPassword);

        // Every company name is loaded in lower case so the conflict checks below can be done in
        // memory.
        var existingCompanyNames = await _db.Companies
            .AsNoTracking()
            .Select(c => c.Name.ToLower())
            .ToListAsync(cancellationToken);

        // A missing name becomes a fixed placeholder, and surrounding spaces are trimmed before
        // the name is compared or shown.
        var desiredName = backup.Company.Name?.Trim() ?? "Restored Company";
        var nameTaken = existingCompanyNames.Contains(desiredName.ToLowerInvariant());

        var suggestedName = desiredName;
        // For example, if "Acme" and "Acme (Restored)" both exist, the loop tries "Acme (Restored
        // 2)". The first retry has no number, so the numbering starts at 2.
        if (nameTaken)
        {
            var suffix = 1;
            var candidate = $"{desiredName} (Restored)";
            while (existingCompanyNames.Contains(candidate.ToLowerInvariant()))
            {
                suffix++;
                candidate = $"{desiredName} (Restored {suffix})";
            }
            suggestedName = candidate;
        }

        // Sections missing from the backup are counted as zero. With no vouchers, LastVoucherDate
        // is null instead of the result of calling Max on an empty list.
        return new PreviewCompanyBackupResultDto
        {
            OriginalCompanyId = backup.Company.Id,
            CompanyName = desiredName,
            MailingName = backup.Company.MailingName,
            State = backup.Company.State,
            Gstin = backup.Company.Gstin,
            BaseCurrencyCode = backup.Company.BaseCurrencyCode ?? "INR",
            BaseCurrencySymbol = backup.Company.BaseCurrencySymbol ?? "₹",
            BooksBeginningFrom = backup.Company.BooksBeginningFrom,
            CurrentFinancialYearFrom = backup.Company.CurrentFinancialYearFrom,
            ExportedAtUtc = backup.ExportedAtUtc,
            LastTransactionAtUtc = backup.LastTransactionAtUtc,
            LastVoucherDate = backup.Vouchers?.Count > 0 ? backup.Vouchers.Max(v => v.VoucherDate) : null,
            ExportVersion = backup.ExportVersion ?? "2.0",
            AccountGroupsCount = backup.AccountGroups?.Count ?? 0,
            LedgersCount = backup.Ledgers?.Count ?? 0,
            UnitsCount = backup.Units?.Count ?? 0,
            StockItemGroupsCount = backup.StockItemGroups?.Count ?? 0,
            StockItemsCount = backup.StockItems?.Count ?? 0,
            VoucherTypesCount = backup.VoucherTypes?.Count ?? 0,
            VouchersCount = backup.Vouchers?.Count ?? 0,
            PriceListsCount = backup.PriceLists?.Count ?? 0,
            BillOfMaterialsCount = backup.BillOfMaterials?.Count ?? 0,
            NameAlreadyExists = nameTaken,
            SuggestedCompanyName = suggestedName
        };
    }
}
