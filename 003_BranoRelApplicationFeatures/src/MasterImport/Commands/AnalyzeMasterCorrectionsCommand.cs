using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MasterImport.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MasterImport.Commands;

/// <summary>
/// Works out what <see cref="ApplyMasterCorrectionsCommand"/> would do with the same rows -
/// which records and fields would change and what would be created - without saving anything.
/// </summary>
public record AnalyzeMasterCorrectionsCommand(
    Guid CompanyId,
    string MasterType,
    List<Dictionary<string, string>> Rows
) : IRequest<MasterCorrectionAnalysisResultDto>, ICompanyScopedRequest;

public class AnalyzeMasterCorrectionsCommandHandler : IRequestHandler<AnalyzeMasterCorrectionsCommand, MasterCorrectionAnalysisResultDto>
{
    private const int MaxSamples = 50;
    private static readonly string[] IdKeys = { "Record ID", "RecordId", "Id", "ID", "Internal ID" };

    private readonly IApplicationDbContext _db;

    public AnalyzeMasterCorrectionsCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<MasterCorrectionAnalysisResultDto> Handle(AnalyzeMasterCorrectionsCommand request, CancellationToken ct)
    {
        var masterType = (request.MasterType ?? string.Empty).Trim();
        var rows = await MasterRowMatcher.FillIdsByNameAsync(_db, request.CompanyId, masterType, request.Rows, ct);
        var result = new MasterCorrectionAnalysisResultDto { MasterType = masterType, TotalRows = rows.Count };

        // The corrections are applied to the context exactly as the real apply does, then read
        // back from the change tracker and thrown away.
        var applied = await new ApplyMasterCorrectionsCommandHandler(_db).ApplyCoreAsync(request.CompanyId, masterType, rows, ct);
        try
        {
            if (!applied.Success)
            {
                result.Warnings.Add(applied.Message ?? "The corrections cannot be applied.");
                return result;
            }
            result.Warnings.AddRange(applied.Warnings);

            _db.ChangeTracker.DetectChanges();
            var entries = _db.ChangeTracker.Entries().ToList();
            var known = entries
                .Where(e => e.State != EntityState.Added && e.Metadata.FindProperty("Id") != null)
                .Select(e => e.Property("Id").CurrentValue).OfType<Guid>().ToHashSet();

            // Rows are classified as the apply treats them: no id is skipped, a repeated id is
            // applied once, an unknown id matches nothing.
            var seen = new HashSet<Guid>();
            var matched = 0;
            foreach (var row in rows)
            {
                if (!Guid.TryParse(MasterImportCells.Get(row, IdKeys), out var id)) { result.SkippedNoId++; continue; }
                if (!seen.Add(id)) { result.DuplicateConflicts++; continue; }
                if (known.Contains(id)) matched++;
                else result.SkippedNoMatch++;
            }

            result.RecordsToUpdate = applied.RecordsUpdated;
            result.RecordsUnchanged = Math.Max(0, matched - applied.RecordsUpdated);

            foreach (var e in entries.Where(e => e.State == EntityState.Modified && e.Metadata.FindProperty("Id") != null
                         && e.Property("Id").CurrentValue is Guid id && seen.Contains(id)))
            {
                foreach (var p in e.Properties.Where(p => p.IsModified && !Equals(p.OriginalValue, p.CurrentValue)))
                {
                    var field = p.Metadata.Name;
                    result.FieldChangeCounts[field] = result.FieldChangeCounts.GetValueOrDefault(field) + 1;
                    if (result.SampleChanges.Count < MaxSamples)
                        result.SampleChanges.Add($"{NameOf(e)}: {field} '{p.OriginalValue}' → '{p.CurrentValue}'");
                }
            }

            foreach (var e in entries.Where(e => e.State == EntityState.Added))
                result.MasterEntriesToCreate.Add($"Will also create {e.Metadata.ClrType.Name}: {NameOf(e)}");

            return result;
        }
        finally
        {
            // Nothing of the dry run may reach a later save in this request.
            _db.ChangeTracker.Clear();
        }
    }

    private static string NameOf(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry e)
    {
        var name = e.Metadata.FindProperty("Name") ?? e.Metadata.FindProperty("Symbol");
        return name is null ? string.Empty : e.Property(name.Name).CurrentValue?.ToString() ?? string.Empty;
    }
}
