namespace BranoRel.Application.Features.CustomerSharing;

/// <summary>
/// The server's invoice-link file store. Expired or unknown tokens all give
/// the same answer (no existence leak).
/// </summary>
public interface IInvoiceLinkStore
{
    /// <summary>Store the company's PDF and mint a token valid until
    /// <paramref name="now"/> + TTL.</summary>
    Task<(string Token, DateTimeOffset ExpiresAt)> SaveAsync(Guid companyId,
        Guid voucherId, string fileName, byte[] pdf, DateTimeOffset now,
        CancellationToken ct);

    /// <summary>The live file for a token, or null (expired = gone, same answer
    /// as a forged token).</summary>
    InvoiceLinkFile? Find(string token, DateTimeOffset now);

    /// <summary>Purges expired files; returns the count removed.</summary>
    int Purge(DateTimeOffset now);
}
