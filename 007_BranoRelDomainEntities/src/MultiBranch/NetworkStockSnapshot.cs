/*
 * Stores a company's stock payload as JSON with the times it was generated and received; Create
 * builds the row and Replace overwrites all three values in place.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.MultiBranch;

public class NetworkStockSnapshot : BaseEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string PayloadJson { get; private set; } = "{}";
    public DateTime GeneratedAtUtc { get; private set; }
    public DateTime ReceivedAtUtc { get; private set; }

    private NetworkStockSnapshot() { }

    public static NetworkStockSnapshot Create(
        Guid companyId,
        string payloadJson,
        DateTime generatedAtUtc,
        DateTime receivedAtUtc)
    {
        if (companyId == Guid.Empty) throw new ArgumentException("companyId is required.", nameof(companyId));

        var snapshot = new NetworkStockSnapshot { CompanyId = companyId };
        // Routing creation through Replace keeps one rule for both paths: a null or blank payload
        // is stored as '{}'.
        snapshot.Replace(payloadJson, generatedAtUtc, receivedAtUtc);
        return snapshot;
    }

    public void Replace(string payloadJson, DateTime generatedAtUtc, DateTime receivedAtUtc)
    {
        PayloadJson = string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson;
        GeneratedAtUtc = generatedAtUtc;
        ReceivedAtUtc = receivedAtUtc;
    }
}
