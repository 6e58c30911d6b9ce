using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Application.Features.Reports.Dtos;   // TrialBalanceDto
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Reports;

public sealed partial class ReportSourceData
{
    // ---------- TRIAL BALANCE ----------
    //
    // Only LEDGER-level lines. Each row's amounts are that ledger's own opening, period movement and closing
    // debit/credit.
    //
    // ToDate FIRST, then FromDate — the order the query takes them.
    public async Task<List<Dictionary<string, object>>> TrialBalanceAsync(
        Guid companyId, DateOnly toDate, DateOnly fromDate, CancellationToken ct)
    {
        TrialBalanceDto dto = await _sender.Send(new GetTrialBalanceQuery(companyId, toDate, fromDate), ct);

        // Each line contributes its ledger id, and this list is what the master lookup filters on.
        var ids = dto.Lines.Select(l => l.LedgerId).ToList();

        // Looked up by the handler's own ledger ids, and still kept inside this company.
        var masters = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId && ids.Contains(l.Id))
            .Select(l => new
            {
                l.Id, l.Gstin, l.State, l.PhoneNumber, l.CreditLimit,
                l.CreditPeriodDays, l.Alias, l.Pan, l.Email, l.Address, l.PinCode, l.ContactPerson,
                // The executive assignment and the route FK — sales analysis by executive / route.
                l.AssignedExecutiveId, l.AssignedExecutive, l.RouteId
            })
            .ToDictionaryAsync(l => l.Id, ct);

        // Salesman and route names, loaded once for all rows.
        SalesPeople reg = await SalesPeople.LoadAsync(_db, companyId, ct);

        // The list is sized to the line count because exactly one row is added per line.
        var rows = new List<Dictionary<string, object>>(dto.Lines.Count);
        foreach (TrialBalanceLineDto l in dto.Lines)
        {
            // A line whose ledger is not in this company's masters leaves m null, so every master
            // field on the row is written as null rather than throwing.
            masters.TryGetValue(l.LedgerId, out var m);
            // The closing is the line's Debit minus Credit; positive means a debit balance. Debit
            // 1,000 and Credit 400 give +600.
            decimal signedClosing = l.Debit - l.Credit;
            Dictionary<string, object> row = Row();
            row["Ledger"]             = l.LedgerName;
            row["Group"]              = l.GroupName;
            row["GSTIN"]              = m?.Gstin;
            row["State"]              = m?.State;
            row["Phone"]              = m?.PhoneNumber;
            row["CreditLimit"]        = m?.CreditLimit;
            // The cast keeps the value a nullable decimal, so a missing master yields null instead
            // of zero.
            row["CreditDays"]         = (decimal?)m?.CreditPeriodDays;
            row["Alias"]              = m?.Alias;
            row["PAN"]                = m?.Pan;
            row["Email"]              = m?.Email;
            row["Address"]            = m?.Address;
            row["PinCode"]            = m?.PinCode;
            row["ContactPerson"]      = m?.ContactPerson;
            // Salesman's and route's NAMES — only when the ledger master was found.
            if (m != null)
            {
                var (salesman, route) = reg.SalesmanAndRoute(m.AssignedExecutiveId, m.AssignedExecutive, m.RouteId);
                row["Salesman"]       = salesman;
                row["Route"]          = route;
            }
            // The period amounts and the closing in its signed, split and absolute forms.
            row["Opening"]            = l.OpeningDebit - l.OpeningCredit;
            row["Debit"]              = l.TransactionDebit;
            row["Credit"]             = l.TransactionCredit;
            row["Closing"]            = signedClosing;
            // Only a positive closing fills ClosingDebit and only a negative one fills
            // ClosingCredit, so at most one of the pair is non-zero. A closing of -250 gives
            // ClosingDebit 0, ClosingCredit 250, Balance 250, DrCr "Cr".
            row["ClosingDebit"]       = signedClosing > 0m ? signedClosing : 0m;
            row["ClosingCredit"]      = signedClosing < 0m ? -signedClosing : 0m;
            row["Balance"]            = Math.Abs(signedClosing);
            // A closing of exactly zero gets an empty DrCr rather than "Dr" or "Cr".
            row["DrCr"]               = signedClosing > 0m ? "Dr" : signedClosing < 0m ? "Cr" : string.Empty;
            rows.Add(row);
        }
        return rows;
    }
}
