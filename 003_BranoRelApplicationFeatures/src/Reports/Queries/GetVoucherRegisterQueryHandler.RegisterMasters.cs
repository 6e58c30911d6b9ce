using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public partial class GetVoucherRegisterQueryHandler
{
    /// <summary>
    /// The company's ledger masters a register needs to read a voucher's ledger lines: which
    /// ledgers are bill parties (under Sundry Debtors / Sundry Creditors), taxes (under Duties &amp;
    /// Taxes) and trade accounts (under Sales / Purchase Accounts, or classified as trading).
    /// </summary>
    public sealed class RegisterMasters
    {
        private readonly HashSet<Guid> _billParties;
        private readonly HashSet<Guid> _taxes;
        private readonly HashSet<Guid> _trade;

        private RegisterMasters(HashSet<Guid> billParties, HashSet<Guid> taxes, HashSet<Guid> trade)
        {
            _billParties = billParties;
            _taxes = taxes;
            _trade = trade;
        }

        public static async Task<RegisterMasters> LoadAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
        {
            var groups = await db.AccountGroups.AsNoTracking()
                .Where(g => g.CompanyId == companyId)
                .Select(g => new { g.Id, g.Name, g.ParentGroupId })
                .ToListAsync(ct);
            var groupById = groups.ToDictionary(g => g.Id);
            var ledgers = await db.Ledgers.AsNoTracking()
                .Where(l => l.CompanyId == companyId)
                .Select(l => new { l.Id, l.AccountGroupId, l.LedgerClassification })
                .ToListAsync(ct);

            // True when the group or one of its parents carries one of the names.
            bool IsUnder(Guid groupId, params string[] names)
            {
                var seen = new HashSet<Guid>();
                for (Guid? id = groupId; id is { } gid && seen.Add(gid) && groupById.TryGetValue(gid, out var g); id = g.ParentGroupId)
                    if (names.Contains(g.Name, StringComparer.OrdinalIgnoreCase)) return true;
                return false;
            }

            return new RegisterMasters(
                ledgers.Where(l => IsUnder(l.AccountGroupId, "Sundry Debtors", "Sundry Creditors")).Select(l => l.Id).ToHashSet(),
                ledgers.Where(l => IsUnder(l.AccountGroupId, "Duties & Taxes")).Select(l => l.Id).ToHashSet(),
                ledgers.Where(l => l.LedgerClassification != LedgerClassification.None
                                   || IsUnder(l.AccountGroupId, "Sales Accounts", "Purchase Accounts")).Select(l => l.Id).ToHashSet());
        }

        public bool IsBillParty(Guid ledgerId) => _billParties.Contains(ledgerId);

        /// <summary>
        /// Splits a bill's ledger lines into its parts. billSide is the side the bill itself is
        /// booked on (debit for sales): the lines on the other side are the trade, tax, round-off
        /// and other parts; a discount or round-off line on the bill side lowers the bill.
        /// </summary>
        public (decimal Trade, decimal Discount, decimal Tax, decimal Other, decimal Round) Split(
            IEnumerable<(Guid LedgerId, string Name, BalanceType Side, decimal Amount)> lines, BalanceType billSide)
        {
            decimal trade = 0, discount = 0, tax = 0, other = 0, round = 0;
            foreach (var (ledgerId, name, side, amount) in lines)
            {
                var isRound = GetBusinessFlashQueryHandler.IsRoundOff(name);
                var isDiscount = name.Contains("discount", StringComparison.OrdinalIgnoreCase);
                if (side == billSide)
                {
                    if (isRound) round -= amount;
                    else if (isDiscount) discount += amount;
                    continue;
                }

                if (isRound) round += amount;
                else if (isDiscount) discount -= amount;
                else if (_taxes.Contains(ledgerId)) tax += amount;
                else if (_trade.Contains(ledgerId)) trade += amount;
                else if (!_billParties.Contains(ledgerId)) other += amount;
            }

            return (trade, discount, tax, other, round);
        }
    }
}
