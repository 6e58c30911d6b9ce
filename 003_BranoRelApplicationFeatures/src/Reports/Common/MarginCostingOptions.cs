using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Contexto fiscal/contable por empresa para márgenes y costeo.
/// Los reportes se calculan con el método y base de producción configurados en la empresa.
/// </summary>
public sealed record MarginCostingOptions(
    MarginCostingMethod Method,
    ProductionCostBasis ProductionCost)
{
    /// <summary>
    /// Fallback used when no company is known.
    /// </summary>
    public static readonly MarginCostingOptions Default = new(
        MarginCostingMethod.Fifo,
        ProductionCostBasis.ActualMaterialCost);

    public static async Task<MarginCostingOptions> ForCompanyAsync(
        IApplicationDbContext db,
        Guid companyId,
        CancellationToken cancellationToken)
    {
        // Projects only the two settings and reads without tracking, since the entity is never
        // modified here.
        var company = await db.Companies
            .AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => new { c.MarginCostingMethod, c.ProductionCostBasis })
            .FirstOrDefaultAsync(cancellationToken);

        // Falls back field by field, so a missing company or a null setting yields FullAbsorption
        // and ActualCost, matching Default. If Default changes, these literals must change with
        // it.
        return new MarginCostingOptions(
            company?.MarginCostingMethod ?? MarginCostingMethod.Fifo,
            company?.ProductionCostBasis ?? ProductionCostBasis.ActualMaterialCost);
    }
}
