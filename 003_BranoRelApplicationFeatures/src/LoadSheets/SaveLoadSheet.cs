/*
 * Creates or re-plans a company's load sheet. The validator bounds the request. The handler then
 * loads or creates the sheet, resolves route, vehicle and driver names from their ids, and applies
 * the header and bills. Before saving, it stores the totals that LoadSheetQueries.ToDtoAsync
 * computes for the same bills and returns that same DTO. A new sheet gets the company's next LS-
 * number.
 */
using FluentValidation;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// Creates a load sheet (<c>LoadSheetId</c> null) or re-plans an existing one.
/// </summary>
public sealed record SaveLoadSheetCommand(Guid CompanyId, Guid? LoadSheetId, SaveLoadSheetRequest Sheet) : IRequest<LoadSheetDto>, ICompanyScopedRequest;

public class SaveLoadSheetCommandValidator : AbstractValidator<SaveLoadSheetCommand>
{
    public SaveLoadSheetCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Sheet).NotNull();

        When(x => x.Sheet is not null, () =>
        {
            // The Must checks let null pass, so a missing list reports only the NotNull message.
            // Both limits count the raw list before duplicates are dropped, so 1001 entries fail
            // even if fewer are distinct.
            RuleFor(x => x.Sheet.VoucherIds).NotNull()
                .Must(v => v is null || v.Count > 0).WithMessage("Pick at least one order or invoice.")
                .Must(v => v is null || v.Count <= 1000).WithMessage("A load sheet can carry at most 1000 bills.");
            RuleFor(x => x.Sheet.VehicleNumber).MaximumLength(100);
            RuleFor(x => x.Sheet.DriverName).MaximumLength(100);
            RuleFor(x => x.Sheet.DriverPhone).MaximumLength(20);
            RuleFor(x => x.Sheet.HelperName).MaximumLength(100);
            RuleFor(x => x.Sheet.Remarks).MaximumLength(1000);
        });
    }
}

public partial class SaveLoadSheetCommandHandler(IApplicationDbContext db) : IRequestHandler<SaveLoadSheetCommand, LoadSheetDto>
{
    public async Task<LoadSheetDto> Handle(SaveLoadSheetCommand request, CancellationToken ct)
    {
        var h = request.Sheet;
        // A bill listed twice is carried once, at its first position.
        var voucherIds = h.VoucherIds.Distinct().ToList();

        LoadSheet sheet;
        if (request.LoadSheetId is { } id)
        {
            sheet = await db.LoadSheets.Include(s => s.Vouchers)
                        .FirstOrDefaultAsync(s => s.Id == id && s.CompanyId == request.CompanyId, ct)
                    ?? throw new NotFoundException(nameof(LoadSheet), id);
        }
        else
        {
            sheet = new LoadSheet(request.CompanyId, await NextNumberAsync(request.CompanyId, ct), h.SheetDate);
            db.LoadSheets.Add(sheet);
        }

        // When an id is given, the looked-up name replaces any typed text. An id not found in this
        // company gives null rather than falling back to the typed value.
        var routeName = h.RouteId is { } rid
            ? await db.SalesRoutes.AsNoTracking().Where(r => r.Id == rid && r.CompanyId == request.CompanyId)
                .Select(r => r.Name).FirstOrDefaultAsync(ct)
            : null;
        var vehicleNumber = h.VehicleId is { } vid
            ? await db.Vehicles.AsNoTracking().Where(v => v.Id == vid && v.CompanyId == request.CompanyId)
                .Select(v => v.RegistrationNumber).FirstOrDefaultAsync(ct)
            : h.VehicleNumber;
        var driverName = h.DriverId is { } did
            ? await db.Drivers.AsNoTracking().Where(d => d.Id == did && d.CompanyId == request.CompanyId)
                .Select(d => d.Name).FirstOrDefaultAsync(ct)
            : h.DriverName;

        // Domain rule violations from SetHeader or SetBills become ConflictException, and nothing
        // is saved.
        try
        {
            sheet.SetHeader(h.SheetDate, h.RouteId, routeName, h.VehicleId, vehicleNumber,
                h.DriverId, driverName, h.DriverPhone, h.HelperName, h.Remarks);
            sheet.SetBills(voucherIds);
        }
        catch (InvalidOperationException e)
        {
            throw new ConflictException(e.Message);
        }

        // The stored totals are the ones the read model computes for the same bills.
        var dto = await LoadSheetQueries.ToDtoAsync(db, sheet, request.CompanyId, voucherIds, h, ct);
        sheet.SetTotals(dto.Totals.Parties, dto.Totals.Bills, dto.Totals.Quantity, dto.Totals.Amount, dto.Totals.Weight);

        // For a new sheet, this inserts the row added above.
        await db.SaveChangesAsync(ct);
        return dto;
    }

    private async Task<string> NextNumberAsync(Guid companyId, CancellationToken ct, int bump = 0)
    {
        // IgnoreQueryFilters includes rows that the default filters hide, so their numbers are
        // counted too and are not handed out again.
        var numbers = await db.LoadSheets.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.CompanyId == companyId && s.Number.StartsWith("LS-"))
            .Select(s => s.Number)
            .ToListAsync(ct);

        // A suffix that is not an integer counts as 0, and no rows give 0. For example, LS-00007
        // and LS-00012 give 12, so the next number is LS-00013.
        int next = numbers
            .Select(n => int.TryParse(n.AsSpan(3), out int x) ? x : 0)
            .DefaultIfEmpty(0)
            .Max();
        // The format pads to at least five digits, so 99999 is followed by LS-100000.
        return $"LS-{next + 1 + bump:00000}";
    }
}
