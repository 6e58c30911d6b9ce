/*
 * Handles the service desk's requests through MediatR: listing and reading jobs, creating and
 * editing them, moving them through statuses, adding notes, soft-deleting them, finding sales
 * bills to link, and printing a job. Any money a job touches becomes a voucher sent as a
 * CreateVoucherCommand through the sender: a Receipt for an advance, a Sales bill on delivery, and
 * a Payment when an advance is refunded. Each write handler follows one order. It validates and
 * reads everything first, then changes the job through Rule so that domain ArgumentExceptions
 * become validation errors, and then posts vouchers and saves inside one InTransactionAsync call
 * on the shared context.
 */
using System.Linq.Expressions;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Service;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>
/// Handlers for the service desk's jobs. An advance, a bill or a refund is saved together with the
/// job in one transaction.
/// </summary>
public sealed class ServiceDeskHandlers :
    IRequestHandler<ListServiceJobsQuery, ServiceJobListDto>,
    IRequestHandler<GetServiceJobQuery, ServiceJobDto>,
    IRequestHandler<CreateServiceJobCommand, ServiceJobDto>,
    IRequestHandler<UpdateServiceJobCommand, ServiceJobDto>,
    IRequestHandler<ChangeServiceJobStatusCommand, ServiceJobDto>,
    IRequestHandler<AddServiceJobNoteCommand, ServiceJobDto>,
    IRequestHandler<DeleteServiceJobCommand>,
    IRequestHandler<FindServiceBillQuery, IReadOnlyList<ServiceBillDto>>,
    IRequestHandler<GetServiceJobPrintQuery, string>
{
    /// <summary>Rows a list returns - the counters and the pipeline are summed in full.</summary>
    public const int ListMax = 500;

    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;
    private readonly IDateTimeProvider _clock;
    /// <summary>
    /// Vouchers are posted by sending CreateVoucherCommand through this sender, not by adding
    /// voucher rows here.
    /// </summary>
    private readonly ISender _sender;

    public ServiceDeskHandlers(IApplicationDbContext db, ICurrentUserService user, IDateTimeProvider clock,
        ISender sender)
    {
        _db = db;
        _user = user;
        _clock = clock;
        _sender = sender;
    }

    /// <summary>
    /// Runs the writes in one database transaction. The test suite's
    /// in-memory provider cannot transact, so it runs the writes straight through.
    /// </summary>
    private async Task InTransactionAsync(Func<Task> work, CancellationToken ct)
    {
        // A null provider name counts as in-memory because of `?? true`, so the work then runs
        // without any transaction.
        if (_db.Database.ProviderName?.Contains("InMemory", StringComparison.OrdinalIgnoreCase) ?? true)
        {
            await work();
            return;
        }
        // The execution strategy wraps the whole transaction, so a retrying provider replays
        // begin, work and commit together rather than retrying one statement inside an open
        // transaction.
        await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            // If the work throws, the commit is never reached and disposing the uncommitted
            // transaction rolls back what was written.
            await work();
            await tx.CommitAsync(ct);
        });
    }

    /// <summary>The owner's ledger is a cash or bank ledger (balance sheet, cash/bank flag).</summary>
    private async Task<Guid> MoneyLedgerAsync(Guid companyId, Guid? id, string purpose, CancellationToken ct)
    {
        // A missing id and Guid.Empty are both rejected, and the purpose text completes the
        // message, for example "Choose the cash or bank account the advance was taken into."
        if (id is not { } ledgerId || ledgerId == Guid.Empty)
            throw Invalid($"Choose the cash or bank account {purpose}.");
        if (!await ServiceBilling.IsMoneyLedgerAsync(_db, companyId, ledgerId, ct))
            throw Invalid($"The account {purpose} must be a cash-in-hand or bank ledger.");
        return ledgerId;
    }

    private static string Money(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Records the job's taken-in advance: a Receipt (money in, advances a liability).</summary>
    private async Task PostAdvanceAsync(ServiceJob job, Guid? moneyLedgerId, string who, CancellationToken ct)
    {
        // The receipt debits the chosen cash or bank ledger and credits the advances ledger with
        // the same AdvanceAmount, so both lines balance.
        var money = await MoneyLedgerAsync(job.CompanyId, moneyLedgerId, "the advance was taken into", ct);
        var advances = await ServiceBilling.AdvancesLedgerAsync(_db, job.CompanyId, ct);
        var type = await ServiceBilling.VoucherTypeAsync(_db, job.CompanyId, VoucherCategory.Receipt, ct);
        var narration = $"Advance for service job {job.Number} - {job.CustomerName}, {job.ItemName}";
        var voucher = await _sender.Send(new CreateVoucherCommand(job.CompanyId, type, Today, narration,
            job.Number, null, Guid.NewGuid(),
            [
                new VoucherLineInput(money, BalanceType.Debit, job.AdvanceAmount, narration, null, null),
                new VoucherLineInput(advances, BalanceType.Credit, job.AdvanceAmount, narration, null, null)
            ]), ct);
        // Rule needs a return value, so the lambda returns a dummy 0. An ArgumentException raised
        // by RecordAdvancePosted reaches the caller as a validation error.
        Rule(() =>
        {
            job.RecordAdvancePosted(voucher.Id, voucher.VoucherNumber, who, _clock.UtcNow);
            return 0;
        });
    }

    /// <summary>
    /// Works out the bill and reads every ledger and voucher type it needs, so that the save that
    /// follows only writes.
    /// </summary>
    private async Task<PreparedBill> PrepareBillAsync(ServiceJob job, decimal charges, decimal paidNow,
        Guid? moneyLedgerId, decimal gstPercent, CancellationToken ct)
    {
        // Any rate outside ServiceBilling.GstRates is refused before the company is read.
        if (!ServiceBilling.GstRates.Contains(gstPercent)) throw Invalid("GST must be 0, 5, 12, 18 or 28 %.");
        var company = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == job.CompanyId)
            .Select(c => new { c.IsGstEnabled, c.State })
            .FirstAsync(ct);
        // When a company has GST switched off, only a 0 % bill is allowed.
        if (!company.IsGstEnabled && gstPercent != 0)
            throw Invalid("GST is off for this company - bill the charges with no GST.");
        var cid = job.CustomerLedgerId;
        // The customer stays null when the job has no linked ledger or when the ledger is not in
        // this company. Plan is then told there is no customer.
        var customer = cid == null ? null : await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == job.CompanyId && l.Id == cid)
            .Select(l => new { l.Id, l.State }).FirstOrDefaultAsync(ct);
        // The bill is inter-state only when GST is charged, both states are filled in, and they
        // differ after trimming and ignoring case. "Kerala" and " kerala" count as the same state.
        // A blank state on either side keeps the bill intra-state.
        var interState = gstPercent > 0 && !string.IsNullOrWhiteSpace(customer?.State)
            && !string.IsNullOrWhiteSpace(company.State)
            && !string.Equals(customer!.State.Trim(), company.State.Trim(), StringComparison.OrdinalIgnoreCase);
        // The first advance argument is the advance still open in the books, and the second is an
        // advance known only on the job. For an advance of 500 with an open receipt, Plan gets 500
        // and 0. With no receipt it gets 0 and 500. With a receipt that is no longer open it gets
        // 0 and 0.
        var plan = Rule(() => ServiceBilling.Plan(charges, gstPercent,
            job.AdvanceOpenInBooks ? job.AdvanceAmount : 0,
            job.AdvanceInBooks ? 0 : job.AdvanceAmount,  // in the books, the books settle the advance
            paidNow, customer != null, interState));
        // A money ledger is only demanded when cash is taken now or a refund is paid.
        // PostBillAsync reads b.Money only in those two cases.
        Guid? money = plan.CashNow > 0 || plan.Refund > 0
            ? await MoneyLedgerAsync(job.CompanyId, moneyLedgerId, "the money goes into / comes from", ct)
            : null;
        var taxes = new List<(Guid Ledger, decimal Amount)>();
        if (plan.Tax > 0)
        {
            var (cgst, sgst, igst, output) = await ServiceBilling.OutputGstLedgersAsync(_db, _sender, job.CompanyId, ct);
            // IGST goes to the IGST ledger if there is one, otherwise to the single output ledger,
            // and otherwise the bill is refused.
            if (plan.Igst > 0)
                taxes.Add((igst ?? output ?? throw Invalid("The company has no IGST (output) ledger - create it under Duties & Taxes."),
                    plan.Igst));
            else
            {
                // The CGST and SGST split is used only when both ledgers exist. With just one of
                // them, the tax falls back to the output ledger.
                if (cgst != null && sgst != null)
                {
                    taxes.Add((cgst.Value, plan.Cgst));
                    taxes.Add((sgst.Value, plan.Sgst));
                }
                else if (output != null)
                    taxes.Add((output.Value, plan.Tax)); // a company set up before the CGST / SGST split
                else throw Invalid("The company has no output GST ledgers (CGST / SGST) - create them under Duties & Taxes.");
            }
        }
        // Guid.Empty stands for "not needed". PostBillAsync uses Advances only when AdvanceUsed or
        // Refund is positive.
        var advances = plan.AdvanceUsed > 0 || plan.Refund > 0
            ? await ServiceBilling.AdvancesLedgerAsync(_db, job.CompanyId, ct)
            : Guid.Empty;
        // The charges ledger is looked up only when there is a taxable amount to credit to it.
        var charges_ = plan.Taxable > 0 ? await ServiceBilling.ChargesLedgerAsync(_db, job.CompanyId, ct) : (Guid?)null;
        // A service stock item is attached only for GST companies with a positive total. Otherwise
        // the bill carries no item lines.
        var serviceItem = plan.Total > 0 && company.IsGstEnabled
            ? await ServiceBilling.ServiceItemAsync(_db, job.CompanyId, gstPercent, ct) : (Guid?)null;
        // The voucher types are read here too, before the first write.
        if (plan.Total > 0)
            await ServiceBilling.VoucherTypeAsync(_db, job.CompanyId, VoucherCategory.Sales, ct);
        if (plan.Refund > 0)
            await ServiceBilling.VoucherTypeAsync(_db, job.CompanyId, VoucherCategory.Payment, ct);
        // The record carries every id the posting needs, so PostBillAsync does no validation reads
        // of its own.
        return new PreparedBill(plan, gstPercent, money, advances, customer?.Id, charges_, taxes, serviceItem);
    }

    /// <summary>Posts the bill's voucher and any refund, and stamps them on the job.</summary>
    private async Task PostBillAsync(ServiceJob job, DateOnly date, PreparedBill b, string who, CancellationToken ct)
    {
        var plan = b.Plan;
        var about = $"service job {job.Number} - {job.CustomerName}, {job.ItemName}";
        Guid? billId = null;
        string? billNumber = null;
        // A zero-total bill, for example free warranty work, posts no Sales voucher, and billId
        // and billNumber stay null.
        if (plan.Total > 0)
        {
            var narration = $"Charges for {about}";
            var lines = new List<VoucherLineInput>();
            // Credits are the taxable charges plus each tax. Debits are the advance used, cash
            // taken now and the amount left on credit. If Plan gives Taxable 1000, Cgst 90 and
            // Sgst 90, those debits must add up to 1180 for the voucher to balance.
            if (plan.Taxable > 0)
                lines.Add(new VoucherLineInput(b.Charges!.Value, BalanceType.Credit, plan.Taxable, narration, null, null));
            // Tax entries of zero are left out, so no empty lines reach the voucher.
            foreach (var (ledger, amount) in b.Taxes.Where(t => t.Amount > 0))
                lines.Add(new VoucherLineInput(ledger, BalanceType.Credit, amount, narration, null, null));
            if (plan.AdvanceUsed > 0)
                lines.Add(new VoucherLineInput(b.Advances, BalanceType.Debit, plan.AdvanceUsed, $"Advance adjusted - {about}", null, null));
            if (plan.CashNow > 0)
                lines.Add(new VoucherLineInput(b.Money!.Value, BalanceType.Debit, plan.CashNow, $"Received - {about}", null, null));
            if (plan.OnCredit > 0)
                lines.Add(new VoucherLineInput(b.Customer!.Value, BalanceType.Debit, plan.OnCredit, narration, null, null));
            // The service is billed as one unit whose rate and amount both equal the taxable
            // charges, with the job number in its description.
            List<VoucherItemLineInput>? items = b.ServiceItem is { } service
                ? [new VoucherItemLineInput(service, 1, plan.Taxable, plan.Taxable, $"{job.ItemName} ({job.Number})")]
                : null;
            var type = await ServiceBilling.VoucherTypeAsync(_db, job.CompanyId, VoucherCategory.Sales, ct);
            // The buyer's name, address and phone come from the job. PartyLedgerId is null when no
            // customer ledger was found.
            var bill = await _sender.Send(new CreateVoucherCommand(job.CompanyId, type, date, narration,
                job.Number, null, Guid.NewGuid(), lines, items,
                job.CustomerName, job.CustomerAddress,
                BuyerPhoneNumber: job.CustomerPhone, PartyLedgerId: b.Customer), ct);
            billId = bill.Id;
            billNumber = bill.VoucherNumber;
        }
        Guid? refundId = null;
        string? refundNumber = null;
        // Any refund is posted as its own Payment voucher after the bill, with the same date.
        if (plan.Refund > 0)
        {
            (refundId, refundNumber) = await PostRefundVoucherAsync(job, date, b.Money!.Value, b.Advances,
                plan.Refund, ct);
        }
        // Both the bill and refund stamps are recorded even when they are null, so a zero-total
        // delivery still records its GST percent and refund amount.
        Rule(() =>
        {
            job.RecordBooks(billId, billNumber, b.GstPercent, refundId, refundNumber, plan.Refund,
                who, _clock.UtcNow);
            return 0;
        });
    }

    /// <summary>
    /// Posts the advance-refund Payment voucher for a job - shared by the bill's refund and the
    /// refund of an open advance when a job is cancelled.
    /// </summary>
    private async Task<(Guid? RefundId, string? RefundNumber)> PostRefundVoucherAsync(ServiceJob job, DateOnly date,
        Guid money, Guid advances, decimal amount, CancellationToken ct)
    {
        // The refund reverses the advance receipt: it debits the advances ledger and credits the
        // cash or bank ledger it is paid from.
        var narration = $"Advance refunded - service job {job.Number} - {job.CustomerName}, {job.ItemName}";
        var type = await ServiceBilling.VoucherTypeAsync(_db, job.CompanyId, VoucherCategory.Payment, ct);
        var voucher = await _sender.Send(new CreateVoucherCommand(job.CompanyId, type, date, narration,
            job.Number, null, Guid.NewGuid(),
            [
                new VoucherLineInput(advances, BalanceType.Debit, amount, narration, null, null),
                new VoucherLineInput(money, BalanceType.Credit, amount, narration, null, null)
            ]), ct);
        return (voucher.Id, voucher.VoucherNumber);
    }

    /// <summary>
    /// The business date is derived from the UTC clock by BusinessClock. Future-date checks and
    /// default dates compare against it.
    /// </summary>
    private DateOnly Today => BusinessClock.DateOf(_clock.UtcNow);

    /// <summary>The signed-in user's name, with the email as a fallback for the history line.</summary>
    private async Task<string> WhoAsync(CancellationToken ct)
    {
        // The user's full name is preferred, then the email, and "-" when neither is known.
        if (_user.UserId is Guid id)
        {
            var name = await _db.Users.AsNoTracking().Where(u => u.Id == id).Select(u => u.FullName).FirstOrDefaultAsync(ct);
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        return string.IsNullOrWhiteSpace(_user.Email) ? "-" : _user.Email!;
    }

    /// <summary>
    /// The company filter means an id belonging to another company gives the same NotFoundException
    /// as a missing one.
    /// </summary>
    private async Task<ServiceJob> LoadAsync(Guid companyId, Guid id, CancellationToken ct) =>
        await _db.ServiceJobs.FirstOrDefaultAsync(j => j.CompanyId == companyId && j.Id == id, ct)
        ?? throw new NotFoundException(nameof(ServiceJob), id);

    /// <summary>
    /// The empty key files the message as a form-level error rather than under a field.
    /// </summary>
    private static ValidationAppException Invalid(string message) =>
        new(new Dictionary<string, string[]> { [string.Empty] = [message] });

    /// <summary>
    /// This wraps domain calls so that rule breaks surface as validation messages rather than
    /// server errors.
    /// </summary>
    private static T Rule<T>(Func<T> act)
    {
        try { return act(); }
        catch (ArgumentException ex)
        {
            var message = ex.Message;
            // Strips the suffix ArgumentException adds when it has a parameter name. "Advance
            // cannot be negative. (Parameter 'amount')" becomes "Advance cannot be negative.". The
            // `at > 0` check keeps a message that would otherwise become empty.
            var at = message.IndexOf(" (Parameter", StringComparison.Ordinal);
            if (at > 0) message = message[..at];
            throw Invalid(message);
        }
    }

    /// <summary>
    /// Every job of the company is loaded, the filters are applied in memory, and the summary
    /// covers all jobs while the rows cover only the matches.
    /// </summary>
    public async Task<ServiceJobListDto> Handle(ListServiceJobsQuery q, CancellationToken ct)
    {
        var today = Today;
        // The view and search rules run in memory: the counters are summed over all jobs, the grid
        // over the matches.
        var all = await _db.ServiceJobs.AsNoTracking()
            .Where(j => j.CompanyId == q.CompanyId)
            .ToListAsync(ct);
        // Open urgent jobs come first, then overdue ones, then the newest job date, with the
        // higher number breaking ties.
        var matched = all
            .Where(j => ServiceDeskRules.InView(j, q.View, today) && ServiceDeskRules.Matches(j, q.Search)
                && (q.From is not { } f || j.JobDate >= f) && (q.To is not { } t || j.JobDate <= t))
            .OrderByDescending(j => j.IsUrgent && !j.IsClosed).ThenByDescending(j => j.IsOverdue(today))
            .ThenByDescending(j => j.JobDate).ThenByDescending(j => j.Number)
            .ToList();
        // With 620 matches, 500 rows are returned and the truncation flag is true. With exactly
        // 500 matches, the flag is false.
        return new ServiceJobListDto(
            ServiceDeskRules.Summary(all, today),
            matched.Take(ListMax).Select(j => ServiceDeskRules.ToListItem(j, today)).ToList(),
            matched.Count > ListMax);
    }

    public async Task<ServiceJobDto> Handle(GetServiceJobQuery q, CancellationToken ct)
    {
        var job = await LoadAsync(q.CompanyId, q.Id, ct);
        return await ToDtoAsync(job, ct);
    }

    /// <summary>
    /// Builds the full job view: the job's own fields, its allowed next statuses, its history and
    /// up to ten related jobs.
    /// </summary>
    private async Task<ServiceJobDto> ToDtoAsync(ServiceJob j, CancellationToken ct)
    {
        var today = Today;
        // Other jobs for the same serial number or the same phone.
        var serial = j.SerialNumber;
        var phone = j.CustomerPhone;
        // The serial number is matched only when the job has one, so jobs with no serial are not
        // all related through a null. The current job is excluded, and the ten newest are kept.
        var related = (await _db.ServiceJobs.AsNoTracking()
                .Where(x => x.CompanyId == j.CompanyId && x.Id != j.Id
                    && ((serial != null && x.SerialNumber == serial) || x.CustomerPhone == phone))
                .ToListAsync(ct))
            .OrderByDescending(x => x.JobDate).ThenByDescending(x => x.Number)
            .Take(10).Select(x => ServiceDeskRules.ToListItem(x, today)).ToList();
        // History is returned in the reverse of its stored order.
        return new ServiceJobDto(
            j.Id, j.Number, j.JobDate, j.Kind, j.Status, ServiceJob.Label(j.Status), j.IsUrgent,
            j.CustomerLedgerId, j.CustomerName, j.CustomerPhone, j.CustomerAddress,
            j.StockItemId, j.ItemName, j.Brand, j.Model, j.SerialNumber, j.Accessories, j.ConditionAtIntake,
            j.SalesVoucherId, j.BillNumber, j.PurchaseDate, j.WarrantyMonths, j.WarrantyUntil, j.UnderWarranty,
            j.Problem, j.Diagnosis, j.AssignedTo, j.PromisedDate, j.IsOverdue(today),
            j.RepairBy, j.SentTo, j.SentToLedgerId, j.ExternalReference, j.SentOnDate,
            j.EstimateAmount, j.AdvanceAmount, j.FinalCharges, j.PaidOnDelivery, j.BalanceDue,
            j.BillReference, j.Resolution, j.DeliveredOnDate, j.DeliveryNote,
            ServiceJob.NextStatuses(j.Status),
            j.History.Select(e => new ServiceJobEventDto(e.AtUtc, e.By, e.Status,
                ServiceJob.Label(e.Status), e.Note)).Reverse().ToList(),
            related,
            j.AdvanceInBooks, j.AdvanceVoucherId, j.AdvanceVoucherNumber,
            j.BillVoucherId, j.BillVoucherNumber, j.ChargesGstPercent, j.RefundVoucherId,
            j.RefundVoucherNumber, j.RefundAmount,
            // The company's display name: the mailing name over the name.
            ServiceJobMessages.For(j,
                await _db.Companies.AsNoTracking().Where(c => c.Id == j.CompanyId)
                    .Select(c => c.MailingName ?? c.Name).FirstOrDefaultAsync(ct) ?? string.Empty));
    }

    /// <summary>The customer, the item and the sales bill must be the company's.</summary>
    private async Task CheckRefsAsync(Guid companyId, SaveServiceJobInput i, CancellationToken ct)
    {
        // Guid.Empty counts as no reference, and each id that is set must exist in the same
        // company.
        if (i.CustomerLedgerId is { } cid && cid != Guid.Empty
            && !await _db.Ledgers.AnyAsync(x => x.CompanyId == companyId && x.Id == cid, ct))
            throw new NotFoundException(nameof(Ledger), cid);
        if (i.StockItemId is { } sid && sid != Guid.Empty
            && !await _db.StockItems.AnyAsync(x => x.CompanyId == companyId && x.Id == sid, ct))
            throw new NotFoundException(nameof(StockItem), sid);
        if (i.SalesVoucherId is { } vid && vid != Guid.Empty
            && !await _db.Vouchers.AnyAsync(x => x.CompanyId == companyId && x.Id == vid, ct))
            throw new NotFoundException(nameof(Voucher), vid);
    }

    /// <summary>
    /// This one mapping from the save input to the job is shared by create and update.
    /// </summary>
    private static void Apply(ServiceJob j, SaveServiceJobInput i) => j.UpdateDetails(
        i.Kind, i.IsUrgent, i.CustomerLedgerId, i.CustomerName, i.CustomerPhone, i.CustomerAddress,
        i.StockItemId, i.ItemName, i.Brand, i.Model, i.SerialNumber, i.Accessories, i.ConditionAtIntake,
        i.SalesVoucherId, i.BillNumber, i.PurchaseDate, i.WarrantyMonths, i.Problem, i.Diagnosis,
        i.AssignedTo, i.PromisedDate, i.EstimateAmount, i.AdvanceAmount);

    /// <summary>
    /// Validates references, the advance's ledger and the date before anything is written, then
    /// builds the job and saves it together with any advance receipt.
    /// </summary>
    public async Task<ServiceJobDto> Handle(CreateServiceJobCommand c, CancellationToken ct)
    {
        var i = c.Input;
        await CheckRefsAsync(c.CompanyId, i, ct);
        // The advance's account is checked before anything is written; the receipt is posted with
        // the job below.
        if (i.AdvanceAmount > 0 && i.AdvanceLedgerId is { } ledgerId && ledgerId != Guid.Empty)
            await MoneyLedgerAsync(c.CompanyId, ledgerId, "the advance was taken into", ct);
        var who = await WhoAsync(ct);
        var jobDate = i.JobDate ?? Today;
        if (jobDate > Today) throw Invalid("The job date cannot be in the future.");
        // Query filters are ignored so that NextNumber also sees the numbers of soft-deleted jobs.
        var used = await _db.ServiceJobs.IgnoreQueryFilters().Where(j => j.CompanyId == c.CompanyId)
            .Select(j => j.Number).ToListAsync(ct);
        var job = Rule(() =>
        {
            var created = new ServiceJob(c.CompanyId, ServiceDeskRules.NextNumber(used), jobDate, i.Kind,
                i.CustomerName, i.CustomerPhone, i.ItemName, i.Problem, who);
            Apply(created, i);
            return created;
        });
        await InTransactionAsync(async () =>
        {
            _db.ServiceJobs.Add(job);
            // An advance is posted to the books only when it is positive and a ledger was chosen.
            // Otherwise it stays as an amount recorded on the job alone.
            if (job.AdvanceAmount > 0 && i.AdvanceLedgerId is { } adv && adv != Guid.Empty)
                await PostAdvanceAsync(job, adv, who, ct);       // the receipt - one atomic save
            await _db.SaveChangesAsync(ct);
        }, ct);
        return await ToDtoAsync(job, ct);
    }

    public async Task<ServiceJobDto> Handle(UpdateServiceJobCommand c, CancellationToken ct)
    {
        // An advance already in the books is never posted again. The ledger check runs on the
        // incoming amount, and the posting runs on the amount the job holds after Apply.
        var job = await LoadAsync(c.CompanyId, c.Id, ct);
        await CheckRefsAsync(c.CompanyId, c.Input, ct);
        // The advance's account is checked before the details are applied.
        if (c.Input.AdvanceAmount > 0 && !job.AdvanceInBooks && c.Input.AdvanceLedgerId is { } ledgerId && ledgerId != Guid.Empty)
            await MoneyLedgerAsync(c.CompanyId, ledgerId, "the advance was taken into", ct);
        Rule(() =>
        {
            Apply(job, c.Input);
            return 0;
        });
        var who = await WhoAsync(ct);
        await InTransactionAsync(async () =>
        {
            if (job.AdvanceAmount > 0 && !job.AdvanceInBooks && c.Input.AdvanceLedgerId is { } adv && adv != Guid.Empty)
                await PostAdvanceAsync(job, adv, who, ct);
            await _db.SaveChangesAsync(ct);
        }, ct);
        return await ToDtoAsync(job, ct);
    }

    /// <summary>
    /// All reads and checks run first: the sent-to ledger, the date, the bill preparation and the
    /// refund ledgers. After that the status changes, and the vouchers and the save run in one
    /// transaction.
    /// </summary>
    public async Task<ServiceJobDto> Handle(ChangeServiceJobStatusCommand c, CancellationToken ct)
    {
        var job = await LoadAsync(c.CompanyId, c.Id, ct);
        var input = c.Input;
        if (input.SentToLedgerId is { } sl && sl != Guid.Empty
            && !await _db.Ledgers.AnyAsync(x => x.CompanyId == c.CompanyId && x.Id == sl, ct))
            throw new NotFoundException(nameof(Ledger), sl);
        var date = input.Date ?? Today;
        if (date > Today) throw Invalid("The date cannot be in the future.");
        var who = await WhoAsync(ct);
        // An open advance receipt can only be settled by a bill in the books, so delivering it off
        // the books is refused.
        if (input.Status == ServiceJobStatus.Delivered && job.AdvanceOpenInBooks && !input.PostToBooks)
            throw Invalid($"The advance is in the books (receipt {job.AdvanceVoucherNumber}) - make the bill in the books so the advance is settled.");
        // A bill is prepared only for an allowed move to Delivered that posts to the books on an
        // open job. Any other move leaves the transition to ChangeStatus to accept or refuse.
        // Input amounts override the job's own and are rounded half away from zero, so 12.345
        // becomes 12.35. A missing GST rate means 0.
        var bill = input.Status == ServiceJobStatus.Delivered && input.PostToBooks && !job.IsClosed
            && ServiceJob.NextStatuses(job.Status).Contains(input.Status)
            ? await PrepareBillAsync(job, Math.Round(input.FinalCharges ?? job.FinalCharges, 2, MidpointRounding.AwayFromZero),
                Math.Round(input.PaidOnDelivery ?? job.PaidOnDelivery, 2, MidpointRounding.AwayFromZero),
                input.MoneyLedgerId, input.GstPercent ?? 0, ct)
            : null;
        // Cancelling with an advance still open in the books refunds the whole AdvanceAmount
        // through a Payment voucher. Its ledgers and voucher type are read here, before the
        // transaction.
        var refunding = input.Status == ServiceJobStatus.Cancelled && job.AdvanceOpenInBooks
            && ServiceJob.NextStatuses(job.Status).Contains(input.Status);
        var refundFrom = refunding
            ? await MoneyLedgerAsync(job.CompanyId, input.MoneyLedgerId, "the advance is refunded from", ct)
            : Guid.Empty;
        var refundAdvances = refunding
            ? await ServiceBilling.AdvancesLedgerAsync(_db, job.CompanyId, ct) : Guid.Empty;
        if (refunding) await ServiceBilling.VoucherTypeAsync(_db, job.CompanyId, VoucherCategory.Payment, ct);
        Rule(() =>
        {
            job.ChangeStatus(input.Status, date, who, input.Note,
                input.RepairBy, input.SentTo, input.SentToLedgerId, input.ExternalReference,
                input.Resolution, input.FinalCharges, input.PaidOnDelivery,
                bill != null ? null : input.BillReference,
                _clock.UtcNow);
            return 0;
        });
        // The reads are all done above; the transaction below only writes.
        await InTransactionAsync(async () =>
        {
            // The bill and the refund exclude each other, because one is for Delivered and the
            // other for Cancelled.
            if (bill != null) await PostBillAsync(job, date, bill, who, ct);
            else if (refunding)
            {
                var (refundVoucherId, refundVoucherNumber) = await PostRefundVoucherAsync(job, date,
                    refundFrom, refundAdvances, job.AdvanceAmount, ct);
                Rule(() =>
                {
                    job.RecordBooks(null, null, 0,
                        refundVoucherId, refundVoucherNumber, job.AdvanceAmount, who, _clock.UtcNow);
                    return 0;
                });
            }
            await _db.SaveChangesAsync(ct);
        }, ct);
        return await ToDtoAsync(job, ct);
    }

    /// <summary>
    /// A note is a single save with no vouchers, so it needs no transaction.
    /// </summary>
    public async Task<ServiceJobDto> Handle(AddServiceJobNoteCommand c, CancellationToken ct)
    {
        var job = await LoadAsync(c.CompanyId, c.Id, ct);
        var who = await WhoAsync(ct);
        Rule(() =>
        {
            job.AddNote(who, c.Note, _clock.UtcNow);
            return 0;
        });
        await _db.SaveChangesAsync(ct);
        return await ToDtoAsync(job, ct);
    }

    /// <summary>
    /// The job is soft-deleted by setting its flags, and its number stays taken for NextNumber.
    /// Only jobs at Received or Cancelled qualify.
    /// </summary>
    public async Task Handle(DeleteServiceJobCommand c, CancellationToken ct)
    {
        var job = await LoadAsync(c.CompanyId, c.Id, ct);
        if (job.Status is not (ServiceJobStatus.Received or ServiceJobStatus.Cancelled))
            throw new ConflictException($"Job {job.Number} is {ServiceJob.Label(job.Status).ToLowerInvariant()} - " +
                "only a job still at Received, or a cancelled one, can be deleted. Cancel it instead.");
        // A job with an advance still open in the books has to go through cancellation, which
        // posts the refund.
        if (job.AdvanceOpenInBooks)
            throw new ConflictException($"Job {job.Number} has an advance in the books " +
                $"(receipt {job.AdvanceVoucherNumber}) - cancel the job instead, which refunds it.");
        job.IsDeleted = true;
        job.DeletedAtUtc = _clock.UtcNow;
        job.DeletedByUserId = _user.UserId;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Sales bills and delivery notes whose number contains the search, for the new-job picker.</summary>
    public async Task<IReadOnlyList<ServiceBillDto>> Handle(FindServiceBillQuery q, CancellationToken ct)
    {
        // A blank or whitespace search returns an empty list without a query.
        var number = (q.Number ?? string.Empty).Trim();
        if (number.Length == 0) return [];
        // Only posted Sales and Delivery Note vouchers are searched, with the 20 latest candidates
        // fetched.
        var candidates = await _db.Vouchers.AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.ItemLines).ThenInclude(l => l.StockItem)
            .Where(v => v.CompanyId == q.CompanyId && v.Status != VoucherStatus.Draft
                && v.Status != VoucherStatus.Cancelled && v.VoucherType != null
                && (v.VoucherType.Category == VoucherCategory.Sales
                    || v.VoucherType.Category == VoucherCategory.DeliveryNote)
                && v.VoucherNumber.Contains(number))
            .OrderByDescending(v => v.VoucherDate)
            .Take(20)
            .ToListAsync(ct);
        // Exact number matches first, then the latest.
        var hits = candidates
            .OrderByDescending(v => string.Equals(v.VoucherNumber, number, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(v => v.VoucherDate)
            .Take(10).ToList();
        // All party ledgers of the hits are read in one query and keyed by id.
        var partyIds = hits.Where(v => v.PartyLedgerId != null).Select(v => v.PartyLedgerId!.Value).Distinct().ToList();
        var parties = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == q.CompanyId && partyIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Name, l.PhoneNumber })
            .ToDictionaryAsync(l => l.Id, ct);
        return hits.Select(v =>
        {
            // The name and phone typed on the voucher win over the party ledger's. Item lines
            // without a stock item are left out.
            var party = v.PartyLedgerId is { } pid && parties.TryGetValue(pid, out var p) ? p : null;
            return new ServiceBillDto(v.Id, v.VoucherNumber, v.VoucherDate,
                !string.IsNullOrWhiteSpace(v.BuyerName) ? v.BuyerName : party?.Name,
                !string.IsNullOrWhiteSpace(v.BuyerPhoneNumber) ? v.BuyerPhoneNumber : party?.PhoneNumber,
                v.PartyLedgerId,
                v.ItemLines.Where(l => l.StockItem != null)
                    .Select(l => new ServiceBillItemDto(l.StockItemId, l.StockItem!.Name, l.Quantity, l.Rate)).ToList());
        }).ToList();
    }

    /// <summary>
    /// Produces the job card as HTML, headed with the mailing name, then the name, or an empty
    /// string if the company is missing.
    /// </summary>
    public async Task<string> Handle(GetServiceJobPrintQuery q, CancellationToken ct)
    {
        var job = await LoadAsync(q.CompanyId, q.Id, ct);
        var company = await _db.Companies.AsNoTracking().Where(c => c.Id == q.CompanyId)
            .Select(c => new { c.Name, c.MailingName, c.Address, c.PhoneNumber, c.Email, c.Gstin })
            .FirstOrDefaultAsync(ct);
        return ServiceJobPrint.Html(job, company?.MailingName ?? company?.Name ?? string.Empty,
            company?.Address, company?.PhoneNumber, company?.Gstin, Today);
    }

    /// <summary>The bill worked out before the save, with every ledger it posts to.</summary>
    private sealed record PreparedBill(ServiceBillPlan Plan, decimal GstPercent, Guid? Money, Guid Advances,
        Guid? Customer, Guid? Charges, List<(Guid Ledger, decimal Amount)> Taxes, Guid? ServiceItem);

}
