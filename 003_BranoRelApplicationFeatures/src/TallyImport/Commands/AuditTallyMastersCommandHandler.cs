using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class AuditTallyMastersCommandHandler : IRequestHandler<AuditTallyMastersCommand, TallyMastersAuditDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ILogger<AuditTallyMastersCommandHandler> _logger;

    public AuditTallyMastersCommandHandler(IApplicationDbContext db, ILogger<AuditTallyMastersCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Immutable value pairing counts with net amounts; equality compares all four fields by value.
    /// </summary>
    private readonly record struct ErpActivity(int EnteredCount, decimal EnteredNet, int DeletedCount, decimal DeletedNet);

    /// <summary>Ledgers the importer creates on its own; Tally never exports them.</summary>
    private static readonly HashSet<string> ImporterLedgerNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whitespace-normalised master name, the key every comparison uses.</summary>
    private static string Norm(string? name) =>
        System.Text.RegularExpressions.Regex.Replace((name ?? "").Trim(), @"\s+", " ");

    private static HashSet<string> NameSet(IEnumerable<string> names) =>
        names.Select(Norm).Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static async Task<HashSet<Guid>> IdsAsync(IQueryable<Guid?> ids, CancellationToken ct) =>
        (await ids.Where(id => id != null).Distinct().ToListAsync(ct)).Select(id => id!.Value).ToHashSet();

    /// <summary>Child groups before their parents, so a parent is never deleted while a child stays.</summary>
    private static List<Guid> OrderDeepestFirst(List<(Guid Id, Guid? ParentGroupId)> groups)
    {
        var parentOf = groups.ToDictionary(g => g.Id, g => g.ParentGroupId);
        int Depth(Guid id)
        {
            var depth = 0;
            var seen = new HashSet<Guid>();
            while (parentOf.TryGetValue(id, out var parent) && parent is { } p && seen.Add(p)) { depth++; id = p; }
            return depth;
        }
        return groups.OrderByDescending(g => Depth(g.Id)).Select(g => g.Id).ToList();
    }

    /// <summary>
    /// Deletes in batches of 200; a batch that fails is retried one row at a time, so one row still
    /// in use does not keep the others. Returns how many rows were removed and how many failed.
    /// </summary>
    private async Task<(int Removed, int Failed)> RemoveInBatchesAsync(
        IEnumerable<Guid> ids, Func<Guid[], Task<int>> delete, CancellationToken ct)
    {
        int removed = 0, failed = 0;
        foreach (var batch in ids.Chunk(200))
        {
            try { removed += await delete(batch); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Removing a batch of {Count} masters failed - retrying one by one", batch.Length);
                foreach (var id in batch)
                {
                    try { removed += await delete(new[] { id }); }
                    catch (Exception) when (!ct.IsCancellationRequested) { failed++; }
                }
            }
        }
        return (removed, failed);
    }
}
