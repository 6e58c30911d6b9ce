using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Settlement method for the unreferenced bucket.
/// </summary>
public enum UnreferencedSettlementMethod
{
    /// <summary>Consume oldest-first against bills.</summary>
    Fifo,
    /// <summary>Leave the money on account — the remainder stays unreferenced.</summary>
    OnAccount
}
