using System.IO.Compression;
using System.Text;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Entities.Accounting;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.TallyImport.Queries;

// =====================================================================
//  Download the company's Tally data as XML - as one file, or PER BRANCH.
//
//  Single file    : one XML document covering the company's ledger
//                   masters and/or its vouchers for the chosen branches.
//  Separate files : for multi-branch companies, one XML PER BRANCH in a
//                   zip. Each file carries that branch's own masters + vouchers
//                   and is meant to be imported into a Tally company bearing
//                   the name "<Company> - <Branch>".
//
//  The XML itself is built by the Tally XML export service, scoped to the
//  chosen branches.
// =====================================================================

public sealed class DownloadBranchTallyExportQueryHandler
    : IRequestHandler<DownloadBranchTallyExportQuery, TallyExportFileDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ITallyXmlExportService _xml;
    private readonly ICurrentUserService? _user;
    public DownloadBranchTallyExportQueryHandler(
        IApplicationDbContext db, ITallyXmlExportService xml, ICurrentUserService? user = null)
        { _db = db; _xml = xml; _user = user; }

    /// <summary>
    /// Strips characters that are invalid in file names and turns spaces into underscores, e.g.
    /// "Acme Ltd/X" becomes "Acme_LtdX" on platforms where '/' is invalid.
    /// </summary>
    private static string Safe(string s) => string.Concat(s.Split(Path.GetInvalidFileNameChars())).Replace(' ', '_');

    public async Task<TallyExportFileDto> Handle(DownloadBranchTallyExportQuery request, CancellationToken ct)
    {
        // Read without tracking, since this handler only reads.
        var company = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Company), request.CompanyId);

        // Resolve the branch set (the same one the sync / pull loops use).
        var branches = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId && b.IsActive)
            .OrderByDescending(b => b.IsHeadquarters)
            .ThenBy(b => b.BranchCode)
            .Select(b => new { b.Id, b.BranchCode, b.BranchName })
            .ToListAsync(ct);

        // Users are scoped to their own branch(es).
        if (_user is not null)
        {
            // A null result means the user is unrestricted, so the list is left as is.
            var allowed = await BranchScope.AllowedAsync(_db, _user, request.CompanyId, ct);
            if (allowed is not null) branches = branches.Where(b => allowed.Contains(b.Id)).ToList();
        }

        // What the downloader picked. Empty = "All branches".
        if (request.BranchIds is { Count: > 0 })
        {
            // This filters the already scoped list, so picked branches outside the user's access,
            // or inactive ones, drop out silently. The request fails only if none remain.
            branches = branches.Where(b => request.BranchIds.Contains(b.Id)).ToList();
            if (branches.Count == 0)
                throw new FluentValidation.ValidationException("None of the chosen branches is active or one you work with.");
        }

        // A null, blank or unrecognised export type falls back to "All".
        var kind = request.ExportType?.Trim().ToLowerInvariant() switch
        {
            "masters" => "Masters",
            "vouchers" => "Vouchers",
            _ => "All"
        };

        // When inventory is left out, the label changes so the file name shows that stock data is
        // missing.
        var withoutInventory = request.WithoutInventory;
        var label = kind switch
        {
            "Masters" when withoutInventory => "Ledgers",
            "Masters" => "Masters",                                       // ledgers + stock masters
            "Vouchers" when withoutInventory => "Accounting_Vouchers",
            "Vouchers" => "Vouchers",                                     // accounting + inventory vouchers
            _ when withoutInventory => "Ledgers_and_Accounting",
            _ => "Complete"                                               // ledgers + vouchers + items + stock
        };
        // UTC to the minute, so two downloads in the same minute get the same name.
        var stem = DateTime.UtcNow.ToString("yyyyMMdd_HHmm");

        // Null means no branch filter, so every branch plus company-level data is exported. A list
        // is passed when the user picked branches, or when their scope hides some active branches.
        // That list can be empty if the user has no branch access, so nothing is exported rather
        // than everything.
        var branchIdList = (request.BranchIds is { Count: > 0 })
            ? branches.Select(b => b.Id).ToList()
            : (_user is not null && branches.Count < await _db.Branches.CountAsync(b => b.CompanyId == request.CompanyId && b.IsActive, ct))
                ? branches.Select(b => b.Id).ToList()
                : null;

        async Task<string> GenerateAsync(TallyExportScope scope) => kind switch
        {
            "Masters" => await _xml.GenerateMastersXmlAsync(
                             request.CompanyId, request.WithoutInventory, ct, scope),
            "Vouchers" => await _xml.GenerateVouchersXmlAsync(
                             request.CompanyId, request.FromDate, request.ToDate,
                             null, request.WithoutInventory, null, false, ct, scope),
            _ => await _xml.GenerateFullExportXmlAsync(
                             request.CompanyId, request.FromDate, request.ToDate,
                             request.WithoutInventory, ct, scope)
        };

        // --- single file -------------------------------------------------
        if (!request.Separate || branches.Count <= 1)
        {
            // null = no branch filter (every branch + Company-level data);
            // otherwise exactly the chosen branches. (Empty = the user has NO
            // branch access - export nothing; the export service would read it as every branch.)
            var scopedIds = branchIdList;
            if (scopedIds is { Count: 0 })
                throw new FluentValidation.ValidationException("None of the active branches is one you work with.");

            // Optional Tally company name to carry on the export.
            var personAsBranch = string.IsNullOrWhiteSpace(request.TallyCompanyName)
                ? null : request.TallyCompanyName.Trim();

            // The trimmed TallyCompanyName is carried only in single-file mode. Per-branch files
            // always use the company and branch names instead.
            var xml = await GenerateAsync(new TallyExportScope(scopedIds, personAsBranch));

            // Zero branches with a non-null scope yields "0_branches".
            var part = scopedIds is null ? "All_branches"
                     : branches.Count == 1 ? branches[0].BranchCode
                     : $"{branches.Count}_branches";
            return new TallyExportFileDto(
                $"{Safe(company.Name)}_{Safe(part)}_Tally_{label}_{stem}.xml",
                "application/xml", Encoding.UTF8.GetBytes(xml), 1);
        }

        // --- separate file per branch (zip) ------------------------------
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. The archive writes its
        // central directory on dispose, so ms.ToArray() must run after this block ends.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var b in branches)
            {
                // The second scope value is the Tally company name "<Company> - <Branch>", which
                // the README tells the user to create.
                var xml = await GenerateAsync(
                    new TallyExportScope(new[] { b.Id }, $"{company.Name} - {b.BranchName}"));

                var entry = zip.CreateEntry($"{Safe(company.Name)}_{Safe(b.BranchCode)}_Tally_{label}.xml",
                    CompressionLevel.Optimal);
                // In Create mode only one entry may be open at a time. This stream is disposed at
                // the end of each iteration, before the next CreateEntry.
                await using var es = entry.Open();
                await es.WriteAsync(Encoding.UTF8.GetBytes(xml), ct);
            }

            var readme = zip.CreateEntry("README.txt");
            // Disposed at the end of the using block, before the archive itself is disposed and
            // finalised.
            await using var rs = readme.Open();
            await rs.WriteAsync(Encoding.UTF8.GetBytes(
                $"One file per branch. In Tally, create (or open) the company named in the file - \"{company.Name} - <branch name>\" - then Gateway of Tally > Import > Masters / Transactions and choose that branch's file.\r\n"), ct);
        }

        // The last value is the number of branch files in the zip, excluding the README.
        return new TallyExportFileDto(
            $"{Safe(company.Name)}_Branches_Tally_{label}_{stem}.zip",
            "application/zip", ms.ToArray(), branches.Count);
    }
}
