/*
 * Fixed strings that tag where an order line's rate came from; as constants they compare by exact,
 * case-sensitive text.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PriceLists.Queries;

/// <summary>
/// Where an order line's rate was sourced.
/// </summary>
public static class OrderRateSource
{
    public const string PriceList = "PriceList";
    public const string LastBilled = "LastBilled";
    public const string Standard = "Standard";
    /// <summary>
    /// Tags a line whose rate came from no source.
    /// </summary>
    public const string None = "None";
}
