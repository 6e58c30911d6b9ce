/*
 * Records one batch of money a collector brought back from a route's customers and posts it as a
 * single receipt voucher. The handler first looks for a voucher already carrying the request's
 * idempotency key and, if a collection points at it, returns that collection unchanged. Otherwise
 * it checks the cash ledger, the customer ledgers, the optional route and load sheet, and picks a
 * receipt voucher type. It then splits each customer's amount over that customer's open bills and
 * sends the voucher through CreateVoucherCommand. Last, it saves a RouteCollection that stores the
 * per-customer lines as JSON and is linked to the posted voucher.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.LoadSheets;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>Record one back-office receipt from a driver, cash-out of many, and clear the bills it pays off.</summary>
public record CreateRouteCollectionCommand(Guid CompanyId, CreateRouteCollectionRequest Request) : IRequest<RouteCollectionDto>, ICompanyScopedRequest;

public class CreateRouteCollectionCommandValidator : AbstractValidator<CreateRouteCollectionCommand>
{
    public CreateRouteCollectionCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Request).NotNull();

        RuleFor(x => x.Request.CollectorName)
            .NotEmpty().WithMessage("Enter who collected the money (line manager).").MaximumLength(100);
        RuleFor(x => x.Request.CollectorPhone).MaximumLength(20);
        RuleFor(x => x.Request.Remarks).MaximumLength(500);

        RuleFor(x => x.Request.CashLedgerId).NotEmpty().WithMessage("Choose the cash ledger the money goes into.");
        RuleFor(x => x.Request.IdempotencyKey).NotEmpty();

        RuleFor(x => x.Request.Entries).NotEmpty().WithMessage("Tick at least one customer who paid.");
        // The e is null guard stops this rule from throwing when Entries is missing, since
        // NotEmpty already reports that case. For example, ledgers A, B and A give two distinct
        // ids against a count of three, so the batch fails. This keeps each customer to one credit
        // line and one allocation pass.
        RuleFor(x => x.Request.Entries)
            .Must(e => e is null || e.Select(x => x.LedgerId).Distinct().Count() == e.Count)
            .WithMessage("A customer appears twice - put their whole payment on one line.");
        RuleFor(x => x.Request.Entries)
            .Must(e => e is null || e.Count <= 500)
            .WithMessage("At most 500 customers on one line receipt.");

        RuleForEach(x => x.Request.Entries).ChildRules(e =>
        {
            e.RuleFor(x => x.LedgerId).NotEmpty();
            // The decimal check compares the amount with itself rounded to two places. For
            // example, 12.345 rounds to 12.35 and is rejected, while 12.30 passes.
            e.RuleFor(x => x.Amount).GreaterThan(0).WithMessage("Each amount collected must be more than zero.")
                .LessThanOrEqualTo(999_999_999m)
                .Must(a => decimal.Round(a, 2) == a).WithMessage("Amounts can have at most two decimals (paise).");
            e.RuleFor(x => x.Note).MaximumLength(200);
        });
    }
}

public class CreateRouteCollectionCommandHandler : IRequestHandler<CreateRouteCollectionCommand, RouteCollectionDto>
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Voucher creation is dispatched through MediatR instead of being built here, so the receipt
    /// runs through the voucher command's own handler and pipeline.
    /// </summary>
    private readonly ISender _sender;

    public CreateRouteCollectionCommandHandler(IApplicationDbContext db, ISender sender)
    {
        _db = db;
        _sender = sender;
    }

    public async Task<RouteCollectionDto> Handle(CreateRouteCollectionCommand request, CancellationToken ct)
    {
        var r = request.Request;

        // A resubmitted batch finds the receipt voucher its first attempt posted, and answers with
        // that run instead of recording the money twice.
        var again = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && v.IdempotencyKey == r.IdempotencyKey)
            .Select(v => (Guid?)v.Id).FirstOrDefaultAsync(ct);
        // The early return needs both a voucher with the key and a collection that references it.
        // If the voucher exists but no collection points at it, the handler carries on with a full
        // run.
        if (again is { } againId
            && await _db.RouteCollections.FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId && c.ReceiptVoucherId == againId, ct) is { } done)
        {
            // The name is looked up by id only and is null when no ledger matches.
            return RouteCollectionData.ToDto(done, await LedgerNameAsync(done.CashLedgerId, ct));
        }

        // The money must go into one of the company's own cash or bank ledgers.
        var cashLedger = (await RouteCollectionData.CashLedgersAsync(_db, request.CompanyId, ct))
            .FirstOrDefault(l => l.Id == r.CashLedgerId)
            ?? throw new ValidationAppException(new Dictionary<string, string[]>
                { ["CashLedgerId"] = ["Choose a cash or bank ledger of this company."] });

        // The dictionary below holds only ledgers of this company. The loop after it throws
        // NotFound for the first entry ledger that is missing, which blocks other companies'
        // ledgers.
        var ledgerIds = r.Entries.Select(e => e.LedgerId).ToList();
        var customers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && ledgerIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => new { l.Name, l.PhoneNumber }, ct);
        foreach (var id in ledgerIds.Where(id => !customers.ContainsKey(id)))
            throw new NotFoundException("Ledger", id);

        // The route and the load sheet are both optional. When an id is given but no row of this
        // company matches it, the handler throws NotFound. The resolved name or number is stored
        // on the collection.
        string? routeName = null;
        if (r.RouteId is { } routeId)
            routeName = await _db.SalesRoutes.AsNoTracking()
                            .Where(x => x.Id == routeId && x.CompanyId == request.CompanyId)
                            .Select(x => x.Name).FirstOrDefaultAsync(ct)
                        ?? throw new NotFoundException("Route", routeId);
        string? sheetNumber = null;
        if (r.LoadSheetId is { } sheetId)
            sheetNumber = await _db.LoadSheets.AsNoTracking()
                              .Where(x => x.Id == sheetId && x.CompanyId == request.CompanyId)
                              .Select(x => x.Number).FirstOrDefaultAsync(ct)
                          ?? throw new NotFoundException("Load sheet", sheetId);

        // Only active receipt types are considered. The company's default one wins, and ties are
        // broken alphabetically by name.
        var voucherType = await _db.VoucherTypes.AsNoTracking()
                              .Where(t => t.CompanyId == request.CompanyId && t.Category == VoucherCategory.Receipt && t.IsActive)
                              .OrderByDescending(t => t.IsDefault).ThenBy(t => t.Name)
                              .FirstOrDefaultAsync(ct)
                          ?? throw new ConflictException("There is no Receipt voucher type - create one (Masters › Voucher Types), then try again.");

        // IgnoreQueryFilters brings in rows the context's global filters would hide, so the next
        // number is derived from every collection of the company.
        var numbers = await _db.RouteCollections.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.CompanyId == request.CompanyId).Select(c => c.Number).ToListAsync(ct);
        var number = RouteCollectionRules.NextNumber(numbers);

        // Each customer's money goes over the open bills they ticked, oldest first; what does not
        // fit a bill stays on account.
        var openBills = await RouteCollectionData.OpenBillsAsync(_db, request.CompanyId, r.CollectionDate, ledgerIds, ct);
        // These are the customers' balances before this receipt. They feed the before and after
        // figures on each line.
        var balances = await LoadSheetBuilder.BalancesAsync(_db, request.CompanyId, ledgerIds, ct);

        var collectedLines = new List<RouteCollectionLineDto>();
        var voucherLines = new List<VoucherLineInput>();
        foreach (var e in r.Entries)
        {
            // A customer with no open bills on or before the collection date gets an empty list
            // here.
            var open = openBills.TryGetValue(e.LedgerId, out var ob) ? ob.Bills : new List<RouteCollectionRules.OpenBill>();
            var split = RouteCollectionRules.Allocate(open, e.BillReferences, e.Amount);

            var allocations = split.Allocations
                .Select(a => new BillAllocationInput(BillRefType.AgainstReference, a.BillReference, a.Amount, null))
                .ToList();
            // An on-account allocation is added only when Allocate leaves a positive remainder, so
            // a fully matched payment posts bill references alone.
            if (split.OnAccount > 0)
                allocations.Add(new BillAllocationInput(BillRefType.OnAccount, RouteCollectionRules.OnAccountReference, split.OnAccount, null));
            voucherLines.Add(new VoucherLineInput(e.LedgerId, BalanceType.Credit, e.Amount,
                $"Line receipt {number}" + (string.IsNullOrWhiteSpace(e.Note) ? "" : ": " + e.Note.Trim()), null, allocations));

            // For example, a balance of 1500.005 rounds away from zero to 1500.01. With 500
            // collected, the line shows 1500.01 before and 1000.01 after.
            var before = Math.Round(balances.GetValueOrDefault(e.LedgerId), 2, MidpointRounding.AwayFromZero);
            var customer = customers[e.LedgerId];
            collectedLines.Add(new RouteCollectionLineDto(
                e.LedgerId, customer.Name, customer.PhoneNumber, e.Amount,
                split.Allocations.Select(a => new RouteCollectionAllocationDto(a.BillReference, a.InvoiceNumber ?? a.BillReference, a.Amount)).ToList(),
                split.OnAccount, before, before - e.Amount, e.Note));
        }

        var total = r.Entries.Sum(e => e.Amount);
        // The cash debit equals the sum of the customer credits, which balances the voucher. For
        // example, credits of 300 and 200 give a 500 debit. Inserting it at index 0 makes it the
        // first voucher line.
        voucherLines.Insert(0, new VoucherLineInput(r.CashLedgerId, BalanceType.Debit, total,
            $"Collected by {r.CollectorName?.Trim()}", null));

        // The receipt posts through the ordinary voucher path; the allocations above are the
        // ones posted, so the automatic bill allocation is off.
        var receipt = await _sender.Send(new CreateVoucherCommand(
            request.CompanyId, voucherType.Id, r.CollectionDate,
            $"Line receipt {number}" + (routeName is null ? "" : " - " + routeName),
            number, null, r.IdempotencyKey, voucherLines,
            PartyLedgerId: null, AutoAllocateBills: false), ct);

        // The null-forgiving operator relies on the validator's NotEmpty rule for CollectorName.
        // The record is built only after the voucher has been posted.
        var rc = new RouteCollection(request.CompanyId, null, number, r.CollectionDate, r.CollectorName!, r.CashLedgerId);
        rc.SetSource(r.RouteId, routeName, r.LoadSheetId, sheetNumber);
        rc.SetDetails(r.CollectorPhone, r.Remarks);
        rc.SetLines(RouteCollectionData.ToJson(collectedLines), collectedLines.Count, total);
        // The linked voucher id is what the idempotency lookup at the top of Handle matches on a
        // resubmission.
        rc.AttachReceipt(receipt.Id, receipt.VoucherNumber);
        _db.RouteCollections.Add(rc);
        await _db.SaveChangesAsync(ct);

        // The cash ledger name comes from the list that was checked earlier, so no second query is
        // needed.
        return RouteCollectionData.ToDto(rc, cashLedger.Name);
    }

    /// <summary>
    /// Used only on the replay path to name the cash ledger of an already-saved collection.
    /// </summary>
    private Task<string?> LedgerNameAsync(Guid ledgerId, CancellationToken ct) =>
        _db.Ledgers.AsNoTracking().Where(l => l.Id == ledgerId).Select(l => (string?)l.Name).FirstOrDefaultAsync(ct);
}
