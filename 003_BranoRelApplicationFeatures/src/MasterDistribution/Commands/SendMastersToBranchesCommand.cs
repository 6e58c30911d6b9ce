using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.MasterDistribution.Commands;

/// <summary>
/// One-step central push of the selected masters to one or more branches.
/// </summary>
public record SendMastersToBranchesCommand(
    Guid       CompanyId,
    string     Title,
    bool       AllStockItems,
    /// <summary>Specific stock items when <see cref="AllStockItems"/> is false.</summary>
    List<Guid>? StockItemIds,
    bool       AllLedgers,
    /// <summary>Specific ledgers when <see cref="AllLedgers"/> is false.</summary>
    List<Guid>? LedgerIds,
    /// <summary>One or more target branches.</summary>
    List<Guid> BranchIds) : IRequest<SendMastersResultDto>, ICompanyScopedRequest;
