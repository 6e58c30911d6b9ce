/*
 * Creates a transfer of stock from one branch of a company to another. It checks that both
 * branches belong to the company and are active, loads the requested stock items, builds line
 * inputs, assigns a number that restarts each month, and saves the transfer with its lines stored
 * as JSON. The mapping class turns a transfer and its two branch names into a DTO, and reads the
 * stored JSON lines back.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.MultiBranch;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.InterBranchTransfers.Commands;

public class CreateInterBranchTransferCommandHandler : IRequestHandler<CreateInterBranchTransferCommand, InterBranchTransferDto>
{
    private readonly IApplicationDbContext _db;

    public CreateInterBranchTransferCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<InterBranchTransferDto> Handle(CreateInterBranchTransferCommand request, CancellationToken cancellationToken)
    {
        // One query loads both branches, limited to the requesting company, so a branch from
        // another company counts as not found. If source and destination are the same id, both
        // lookups hit the same entry.
        var branches = await _db.Branches.Where(b => b.CompanyId == request.CompanyId && (b.Id == request.SourceBranchId || b.Id == request.DestinationBranchId)).ToDictionaryAsync(b => b.Id, cancellationToken);
        if (!branches.TryGetValue(request.SourceBranchId, out var sourceBranch)) throw new NotFoundException(nameof(Branch), request.SourceBranchId);
        if (!branches.TryGetValue(request.DestinationBranchId, out var destinationBranch)) throw new NotFoundException(nameof(Branch), request.DestinationBranchId);
        if (!sourceBranch.IsActive || !destinationBranch.IsActive) throw new ValidationException("Both branches must be active.");

        // Ids are made distinct only for the query; repeated request items still become separate
        // lines below.
        var itemIds = request.Items.Select(i => i.StockItemId).Distinct().ToList();
        var items = await _db.StockItems.AsNoTracking().Where(s => s.CompanyId == request.CompanyId && itemIds.Contains(s.Id))
            .Select(s => new
            {
                s.Id,
                s.Name,
                s.PartNumber,
                UnitSymbol = s.Unit == null ? "NOS" : s.Unit.Symbol,
                s.PurchaseRate
            }).ToDictionaryAsync(s => s.Id, cancellationToken);
        // Every unknown id is reported together in a single exception.
        var missingIds = itemIds.Where(id => !items.ContainsKey(id)).ToList();
        if (missingIds.Count > 0)
            throw new NotFoundException(nameof(StockItem), string.Join(", ", missingIds));
        var lines = request.Items.Select(i =>
        {
            var item = items[i.StockItemId];
            // A rate of zero or below falls back to the item's purchase rate, so Rate 0 with
            // PurchaseRate 120 gives 120.
            return new TransferItemInput(item.Id, item.PartNumber ?? string.Empty, item.Name, i.RequestedQuantity, item.UnitSymbol,
                i.Rate > 0 ? i.Rate : item.PurchaseRate);
        }).ToList();

        var prefix = $"TRF-{DateTime.UtcNow:yyyyMM}-";
        // Query filters are ignored so that transfers hidden by them still count when numbering.
        var lastNumbers = await _db.InterBranchTransfers.IgnoreQueryFilters().Where(t => t.CompanyId == request.CompanyId && t.TransferNumber.StartsWith(prefix)).Select(t => t.TransferNumber).ToListAsync(cancellationToken);
        // The text after the prefix is parsed, and any non-numeric suffix counts as 0. For
        // suffixes 0007 and 0012 the next is 13, written as 0013; with no transfers yet this month
        // it is 1.
        var sequence = lastNumbers.Select(n => int.TryParse(n[prefix.Length..], out var value) ? value : 0).DefaultIfEmpty(0).Max() + 1;
        var entity = InterBranchTransfer.Create(request.CompanyId, $"{prefix}{sequence:D4}", request.SourceBranchId, request.DestinationBranchId, request.RequestedByUserId, SyncJson.Serialize(lines), request.Notes);
        _db.InterBranchTransfers.Add(entity);
        await _db.SaveChangesAsync(cancellationToken);
        return InterBranchTransferMapping.ToDto(entity, sourceBranch.BranchName, destinationBranch.BranchName);
    }
}

public static class InterBranchTransferMapping
{
    public static InterBranchTransferDto ToDto(InterBranchTransfer t, string sourceName, string destinationName) => new(
        t.Id, t.CompanyId, t.TransferNumber, t.SourceBranchId, sourceName, t.DestinationBranchId, destinationName, t.Status, t.RequestedByUserId,
        t.ApprovedByUserId, t.ApprovedAtUtc, t.DispatchedAtUtc, t.ReceivedAtUtc, t.ReconciledAtUtc, t.ItemsJson, t.Notes, t.DiscrepancyNotes,
        t.SourceVoucherId, t.DestinationVoucherId, t.CreatedAtUtc, t.DispatchVoucherNumber, t.ReceiptVoucherNumber);

    public static List<TransferItemInput> Lines(string itemsJson)
    {
        // A null result or any deserialization error gives an empty list instead of throwing.
        try { return SyncJson.Deserialize<List<TransferItemInput>>(itemsJson) ?? []; }
        catch { return []; }
    }
}
