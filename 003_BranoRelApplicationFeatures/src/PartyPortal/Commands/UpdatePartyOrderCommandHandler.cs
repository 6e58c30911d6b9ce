/*
 * Lets a signed-in customer replace the item lines and note on one of their own sales orders, then
 * returns the order as read back by GetPartyOrderByIdQuery. Handle resolves the user, the user's
 * linked ledger and its party type. It merges the requested items and checks each one against the
 * company's active stock. It then runs ApplyAsync inside the execution strategy, wrapped in a
 * transaction only on relational providers. ApplyAsync loads the order, checks whether it may be
 * edited, re-prices the lines, swaps them and saves. The detail query runs only after that work
 * has finished.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Common;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Application.Features.PartyPortal.Queries;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.PartyPortal.Commands;

public partial class UpdatePartyOrderCommandHandler : IRequestHandler<UpdatePartyOrderCommand, PartyOrderDetailDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly ISender _sender;

    public UpdatePartyOrderCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        ISender sender)
    {
        _db = db;
        _currentUser = currentUser;
        _sender = sender;
    }

    public async Task<PartyOrderDetailDto> Handle(UpdatePartyOrderCommand request, CancellationToken ct)
    {
        var userId = _currentUser.UserId
            ?? throw new UnauthorizedAccessException("Authentication required.");

        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new NotFoundException(nameof(ApplicationUser), userId);

        var ledgerId = user.PartyLedgerId
            ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");

        var ledger = await _db.Ledgers.AsNoTracking().FirstOrDefaultAsync(l => l.Id == ledgerId, ct)
            ?? throw new NotFoundException(nameof(Ledger), ledgerId);

        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == ledger.CompanyId)
            .ToListAsync(ct);
        // Party type is worked out from the ledger's account group among the company's groups; any
        // result other than Customer is refused.
        if (PartyTypeResolver.Resolve(ledger.AccountGroupId, groups) != "Customer")
        {
            throw new UnauthorizedAccessException("Only customer accounts can change a sales order through the portal.");
        }

        // Merge duplicate stock lines into one quantity per item.
        var wanted = request.Items
            .GroupBy(i => i.StockItemId)
            .Select(g => new PartyOrderItemInput(g.Key, g.Sum(x => x.Quantity)))
            .ToList();

        var stockIds = wanted.Select(w => w.StockItemId).ToList();
        var stockItems = await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == ledger.CompanyId && s.IsActive && stockIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, ct);
        // After merging, each id in stockIds is distinct, so a shortfall means some item is
        // missing, inactive or from another company; for example, asking for two ids and finding
        // one throws.
        if (stockItems.Count != stockIds.Count)
        {
            throw new NotFoundException(nameof(StockItem), "one or more of the selected items is not available for this company.");
        }

        // Decided once and used twice: for whether to open a transaction and for how ApplyAsync
        // removes the old lines.
        var relational = _db.Database.IsRelational();

        // Use a transaction when the provider supports it; the InMemory provider does
        // not support transactions, so it runs unwrapped.
        var newOrderId = await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // The transaction is opened inside the delegate, so each run of the delegate by the
            // execution strategy gets its own.
            var transaction = relational ? await _db.Database.BeginTransactionAsync(ct) : null;
            try
            {
                var id = await ApplyAsync(request, ledger, user, wanted, stockItems, relational, ct);
                if (transaction is not null)
                {
                    await transaction.CommitAsync(ct);
                }
                return id;
            }
            catch
            {
                if (transaction is not null)
                {
                    // CancellationToken.None lets the rollback still run when ct is what caused
                    // the failure.
                    await transaction.RollbackAsync(CancellationToken.None);
                }
                // Detach everything so a later SaveChanges cannot flush the failed changes.
                foreach (var e in _db.ChangeTracker.Entries().ToList())
                {
                    e.State = EntityState.Detached;
                }
                throw;
            }
            finally
            {
                if (transaction is not null)
                {
                    await transaction.DisposeAsync();
                }
            }
        });

        // Runs after the transaction has ended, so the returned detail shows the saved state.
        return await _sender.Send(new GetPartyOrderByIdQuery(newOrderId), ct);
    }

    /// <summary>
    /// Re-prices the wanted items (items already on the order keep their rate), replaces the
    /// order's item lines and note, and saves. Returns the id of the order that now holds them.
    /// </summary>
    private async Task<Guid> ApplyAsync(UpdatePartyOrderCommand request, Ledger ledger, ApplicationUser user,
        List<PartyOrderItemInput> wanted, Dictionary<Guid, StockItem> stockItems, bool relational, CancellationToken ct)
    {
        // The voucher must be a sales order of this company and this ledger; another party's
        // voucher id gives the same NotFound as an unknown id.
        var order = await _db.Vouchers
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == ledger.CompanyId
                && v.PartyLedgerId == ledger.Id
                && v.VoucherType.Category == Domain.Enums.VoucherCategory.SalesOrder, ct)
            ?? throw new NotFoundException(nameof(Voucher), request.VoucherId);
        // A null reason means the order may be edited; otherwise the text becomes a validation
        // error.
        if (PartyOrderEditRule.BlockedReason(order) is { } reason)
            throw new FluentValidation.ValidationException(reason);

        var oldLines = await _db.VoucherItemLines.AsNoTracking().Where(l => l.VoucherId == order.Id).ToListAsync(ct);
        // Maps each stock item already on the order to the rate of its first loaded line; items
        // new to the order have no entry.
        var keepRates = oldLines.GroupBy(l => l.StockItemId).ToDictionary(g => g.Key, g => g.First().Rate);
        var lines = await PartyOrderRules.PriceLinesAsync(_sender, ledger, stockItems, wanted, keepRates, ct);

        // ExecuteDelete needs a relational provider; elsewhere the tracked rows are removed.
        if (relational)
            await _db.VoucherItemLines.Where(l => l.VoucherId == order.Id).ExecuteDeleteAsync(ct);
        else
            _db.VoucherItemLines.RemoveRange(oldLines);
        // Clearing the in-memory collection keeps the order in step with the deleted rows, so
        // ItemLines then holds only the new lines that AddRange marks for insert.
        order.ClearItemLines();
        foreach (var line in lines)
            order.AddItemLine(line.StockItemId, line.Quantity, line.Rate, line.Amount, line.Narration, line.IsInward);
        _db.VoucherItemLines.AddRange(order.ItemLines);
        // Date and reference are kept; a null narration keeps the existing note instead of
        // clearing it.
        order.UpdateDetails(order.VoucherDate, request.Narration ?? order.Narration, order.ReferenceNumber);
        // One save writes the inserts, the voucher update and, on non-relational providers, the
        // removals; on relational providers the delete has already run inside the same
        // transaction.
        await _db.SaveChangesAsync(ct);
        return order.Id;
    }
}
