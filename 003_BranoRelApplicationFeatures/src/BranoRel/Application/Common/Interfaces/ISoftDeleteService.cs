namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Soft-deletes a master row of a generic recycle-bin kind (ledger / stockItem / group /
/// category), checking the client's row version.
/// </summary>
public interface ISoftDeleteService
{
    Task SoftDeleteAsync(string kind, Guid id, string note, byte[]? clientRowVersion, CancellationToken ct);
}
