/*
 * Carries the stock item and company identifiers for a MediatR request. Its handler answers with a
 * CrossBranchItemStockDto, which gives that item's stock picture for each branch.
 */
namespace BranoRel.Application.Features.Inventory.Queries;

using System;
using MediatR;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.InterBranchTransfers.Commands;



public record GetCrossBranchStockQuery(
    Guid StockItemId,
    Guid CompanyId) : IRequest<CrossBranchItemStockDto>;
