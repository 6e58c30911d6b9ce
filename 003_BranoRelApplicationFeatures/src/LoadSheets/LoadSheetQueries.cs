using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.LoadSheets;

// === THE DO-NOT-DUPLICATE CHECK ==============================================================================
//
// A bill belongs on at most ONE load sheet that is not cancelled. The check is a database query against the saved
// voucher rows of the sheets. A bill found on another sheet is reported as a warning on the read model.
public static class LoadSheetQueries
   {
        /// <summary>
        /// For the named bills, the non-cancelled load sheet each one is on - optionally ignoring one sheet, so a
        /// sheet's own save does not count as a clash with itself. A bill is on a sheet whenever its voucher row
        /// is there. If a bill is on more than one such sheet, the sheet with the latest date is reported.
        /// </summary>
        public static async Task<Dictionary<Guid, OpenSheet>> OpenSheetsOfAsync(
            IApplicationDbContext db, Guid companyId, IReadOnlyCollection<Guid> voucherIds, Guid? excludeLoadSheetId, CancellationToken ct)
        {
            // An empty list skips the database round trip.
            if (voucherIds.Count == 0) return new Dictionary<Guid, OpenSheet>();
            // Duplicates are removed so the IN list sent to the database stays as short as the
            // real set of bills.
            var ids = voucherIds.Distinct().ToList();

            var rows = await (from lv in db.LoadSheetVouchers.AsNoTracking()
                              join s in db.LoadSheets.AsNoTracking() on lv.LoadSheetId equals s.Id
                              where s.CompanyId == companyId
                                    && s.Status != LoadSheetStatus.Cancelled
                                    && ids.Contains(lv.VoucherId)
                                    && (excludeLoadSheetId == null || s.Id != excludeLoadSheetId)
                              select new { lv.VoucherId, s.Id, s.Number, s.SheetDate })
                              .ToListAsync(ct);

            // One entry per bill even if it sits on several open sheets; the latest-dated one is
            // named, and among equal dates the pick is whichever row the query returned first.
            return rows.GroupBy(r => r.VoucherId)
                       .ToDictionary(g => g.Key, g => { var x = g.OrderByDescending(r => r.SheetDate).First();
                                                        return new OpenSheet(x.Id, x.Number); });
        }

        /// <summary>Project a sheet entity into its read model.</summary>
        public static async Task<LoadSheetDto> ToDtoAsync(
            IApplicationDbContext db, LoadSheet sheet, Guid companyId, IReadOnlyList<Guid> voucherIdsInOrder,
            SaveLoadSheetRequest header, CancellationToken ct, Guid? excludeSheetId = null)
        {
            var warnings = new List<string>();

            var bills = await LoadSheetBuilder.LoadBillsAsync(db, companyId, voucherIdsInOrder, ct);
            var byId = bills.ToDictionary(b => b.VoucherId);
            var found = new List<LoadSheetBuilder.Bill>();
            // Distinct keeps a bill listed twice from printing twice; the first position in the
            // given order is the one kept.
            foreach (var id in voucherIdsInOrder.Distinct())
                if (byId.TryGetValue(id, out var b)) found.Add(b);
                else warnings.Add("A bill on this load sheet no longer exists or is not a sales order / invoice; it is left out.");

            // A void bill or one already collected is flagged - it would print values that are not due.
            foreach (var b in found.Where(b => b.Status is VoucherStatus.Cancelled or VoucherStatus.Rejected))
                warnings.Add(LoadSheetBuilder.KindOf(b.Category) + " " + b.VoucherNumber + " is " + b.Status.ToString().ToLowerInvariant() + ".");
            // An empty bill would print a blank row and a zero that looks like a delivery.
            foreach (var b in found.Where(b => b.Items.Count == 0))
                warnings.Add(LoadSheetBuilder.KindOf(b.Category) + " " + b.VoucherNumber + " has no items to load.");

            // === THE DO-NOT-DUPLICATE CHECK ======================================================================
            // A bill may be on at most ONE non-cancelled sheet. Any other sheet the bill is on, this sheet aside,
            // is reported as a warning.
            var others = await OpenSheetsOfAsync(db, companyId,
                found.Select(b => b.VoucherId).ToList(), sheet?.Id ?? excludeSheetId, ct);
            // The exclusion uses the saved sheet's id first, so a sheet being re-saved never warns
            // about itself; an unsaved sheet relies on excludeSheetId.
            foreach (var b in found.Where(b => others.ContainsKey(b.VoucherId)))
                warnings.Add(LoadSheetBuilder.KindOf(b.Category) + " " + b.VoucherNumber + " is also on load sheet " + others[b.VoucherId].Number + ".");

            var items = await LoadSheetBuilder.LoadItemsAsync(
                db, companyId, found.SelectMany(b => b.Items.Select(i => i.StockItemId)), ct);

            // Query filters are ignored so a bill on a route that would otherwise be filtered out
            // still shows its route name and salesman.
            var routeRows = await db.SalesRoutes.AsNoTracking().IgnoreQueryFilters()
                .Where(r => r.CompanyId == companyId)
                .Select(r => new { r.Id, r.Name, r.SalesmanId }).ToListAsync(ct);
            var routeNames = routeRows.ToDictionary(r => r.Id, r => r.Name);

            // Bills without a party ledger are left out of the balance lookup rather than passed
            // as null.
            var balances = await LoadSheetBuilder.BalancesAsync(db, companyId,
                found.Where(b => b.PartyLedgerId != null).Select(b => b.PartyLedgerId!.Value).ToList(), ct);

            var content = LoadSheetBuilder.Build(found, items, routeNames, balances);

            // A saved sheet's own route wins even when it is null; only an unsaved sheet falls
            // back to the request header. With no route, the salesman comes from the bills' own
            // routes.
            var routeId = sheet is not null ? sheet.RouteId : header?.RouteId;
            var sr = routeId is Guid rid
                ? new List<Guid?> { routeRows.FirstOrDefault(r => r.Id == rid)?.SalesmanId }
                : found.Select(b => b.RouteId is Guid br ? routeRows.FirstOrDefault(r => r.Id == br)?.SalesmanId : null)
                       .Distinct().ToList();

            Guid? smId = null; string? sm = null;
            // A salesman is named only when every bill points the same way: two bills on routes
            // with different salesmen, or one with a salesman and one without, give two entries
            // and leave the salesman blank.
            if (sr.Count == 1 && sr[0] is Guid s)
            {
                smId = s;
                sm = await db.Salesmen.AsNoTracking().IgnoreQueryFilters().Where(x => x.Id == smId).Select(x => x.Name).FirstOrDefaultAsync(ct);
            }

            // A saved sheet reports its stored header fields; the request header is used only for
            // a sheet not yet saved.
            if (sheet is not null)
                return new LoadSheetDto(sheet.Id, sheet.Number, sheet.SheetDate, sheet.Status.ToString(),
                    sheet.RouteId, sheet.RouteName, sheet.VehicleId, sheet.VehicleNumber, sheet.DriverId, sheet.DriverName,
                    sheet.DriverPhone, sheet.HelperName, sheet.Remarks, sheet.LoadedAtUtc, sheet.DispatchedAtUtc,
                    sheet.DeliveredAtUtc, sheet.IsEditable, content.Bills, content.Items, content.Totals, warnings.Distinct().ToList(), sm);

            var h = header;
            // An unsaved sheet has no id or number, is always shown as Open and editable, and
            // takes today's business date when none is given.
            return new LoadSheetDto(null, null, h?.SheetDate ?? BusinessClock.Today, LoadSheetStatus.Draft.ToString(),
                h?.RouteId, h?.RouteId is Guid rr && routeNames.TryGetValue(rr, out var n) ? n : null, h?.VehicleId, h?.VehicleNumber,
                h?.DriverId, h?.DriverName, h?.DriverPhone, h?.HelperName, h?.Remarks, null, null, null, true,
                content.Bills, content.Items, content.Totals, warnings.Distinct().ToList(), sm);
        }

        /// <summary>A sheet the bill is on, for the duplicate warning: the sheet's id and its number.</summary>
        public sealed record OpenSheet(Guid Id, string Number);
   }
