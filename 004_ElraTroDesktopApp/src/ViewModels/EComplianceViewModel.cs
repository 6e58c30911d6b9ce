using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Compliance;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>The "needs a government registration" sheet shown for a bill.
/// It says which registrations the bill needs and why. With a GSP connection on the Company
/// (**Create**) they are generated right there; otherwise the portal opens and the numbers are
/// typed in by hand. **Skip** closes the sheet and leaves it for later from GST & Compliance.
/// For the manual way a JSON request for the e-Way Bill upload is saved to Documents.</summary>
public partial class EComplianceViewModel : ObservableObject
{
    private readonly IElraTroClient _client;
    private TaskCompletionSource<bool>? _done;            // the awaiting print — resumed anyway
    private Guid _companyId;
    private VoucherDto? _bill;
    private BranoRel.Application.Features.Companies.Dtos.CompanyDto? _company;
    private Guid? _eWayRecordId;

    public EComplianceViewModel(IElraTroClient client) => _client = client;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEInvoiceEntry))]
    private bool _needsEInvoice;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEWayBillEntry))]
    private bool _needsEWayBill;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEInvoiceEntry))]
    private bool _eInvoiceDone;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEWayBillEntry))]
    private bool _eWayBillDone;
    [ObservableProperty] private bool _isManual;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CreateButtonText))]
    private bool _gspReady;

    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _isError;

    // The EWB transport: road needs the vehicle (or the transporter ID), other modes the
    // transport document. Pre-filled from the bill when it carried them, always overridable here.
    public static IReadOnlyList<string> TransportModes { get; } = new[] { "Road", "Rail", "Air", "Ship" };
    public static IReadOnlyList<string> VehicleTypes { get; } = new[] { "Regular", "Over Dimensional Cargo" };
    [ObservableProperty] private string _transportMode = TransportModes[0];
    [ObservableProperty] private decimal _distanceKm;
    [ObservableProperty] private string? _vehicleNumber;
    [ObservableProperty] private string _vehicleType = VehicleTypes[0];
    [ObservableProperty] private string? _transporterId;
    [ObservableProperty] private string? _transporterName;
    [ObservableProperty] private string? _transportDocNo;
    [ObservableProperty] private DateTimeOffset? _transportDocDate;

    [ObservableProperty] private string? _irn;
    [ObservableProperty] private string? _ackNo;
    [ObservableProperty] private DateTimeOffset? _ackDate = DateTimeOffset.Now.Date;
    [ObservableProperty] private string? _eWayBillNo;
    [ObservableProperty] private DateTimeOffset? _eWayBillDate = DateTimeOffset.Now.Date;
    [ObservableProperty] private DateTimeOffset? _validUpto;

    /// <summary>The short JSON written for e-Way upload (null if it could not be written).</summary>
    public string? JsonFile { get; private set; }

    public string CreateButtonText => GspReady ? "Create now (GSP)" : "Open the GST portal";
    // Already-done documents are confirmed, not asked for again.
    public bool ShowEInvoiceEntry => NeedsEInvoice && !EInvoiceDone;
    public bool ShowEWayBillEntry => NeedsEWayBill && !EWayBillDone;

    // The open, the write to disk and the register lookups must not be able to throw past
    // RunAsync (would leave the print task unresolved forever).
    public async Task RunAsync(Guid companyId, VoucherDto bill, string? partyGstin = null)
    {
        try
        {
        // Only non-cancelled sales bills and delivery challans are checked. For anything else the
        // sheet never opens and the caller resumes at once.
        if ((bill.VoucherCategory != VoucherCategory.Sales && bill.VoucherCategory != VoucherCategory.DeliveryNote)
            || bill.Status == VoucherStatus.Cancelled)
        {
            return;
        }

        var company = await _client.Companies.GetByIdAsync(companyId);
        // A GSTIN on the bill wins over the one passed for the party. Both blank leaves the rules
        // treating the buyer as unregistered, whatever Check makes of that.
        var gstin = !string.IsNullOrWhiteSpace(bill.BuyerGstin) ? bill.BuyerGstin : partyGstin;
        var value = BillValue(bill);
        // An IRN already on the bill is passed in, so the rules do not ask for the e-Invoice
        // again.
        var need = EComplianceRules.Check(
            isSalesOrPos: true,
            company.IsEInvoiceApplicable,
            company.IsEWayBillApplicable,
            company.EWayBillThreshold,
            gstin,
            value,
            hasIrn: !string.IsNullOrWhiteSpace(bill.Irn));
        // Nothing needed means no state is touched and the sheet stays closed.
        if (!need.Any)
        {
            return;
        }

        // The view model is reused across bills, so every per-bill field is reset below before the
        // sheet opens.
        _companyId = companyId;
        _bill = bill;
        _company = company;
        _eWayRecordId = null;
        JsonFile = null;
        NeedsEInvoice = need.EInvoice;
        NeedsEWayBill = need.EWayBill;
        EWayBillDone = EInvoiceDone = false;
        IsManual = false;
        // GSP is used only when the registration the bill needs has its own connection; a
        // missing portal login for the OTHER document does not block this one.
        GspReady = (!need.EInvoice || EComplianceRules.GspReady(company.GspProviderName, company.GspApiKey, company.EInvoiceUsername))
                   && (!need.EWayBill || EComplianceRules.GspReady(company.GspProviderName, company.GspApiKey, company.EWayBillUsername));

        Title = $"Bill {bill.VoucherNumber} needs "
                + (need.EInvoice && need.EWayBill ? "an e-Invoice and an e-Way Bill"
                    : need.EInvoice ? "an e-Invoice" : "an e-Way Bill");
        Summary = $"{need.Summary}.";
        // Pre-fill the transport from what the bill carried (party's transporter / vehicle).
        TransportMode = TransportModes.FirstOrDefault(m =>
                            string.Equals(m, bill.TransportMode, StringComparison.OrdinalIgnoreCase)) ?? TransportModes[0];
        VehicleNumber = bill.VehicleNumber ?? bill.DeliveryVehicleNumber;
        TransporterId = bill.TransporterId;
        TransporterName = bill.TransporterName;
        TransportDocNo = bill.TransportDocNo;
        TransportDocDate = bill.TransportDocDate.HasValue
            ? new DateTimeOffset(bill.TransportDocDate.Value.ToDateTime(TimeOnly.MinValue)) : null;
        DistanceKm = bill.DistanceKm ?? 0m;
        Irn = AckNo = EWayBillNo = null;
        AckDate = EWayBillDate = DateTimeOffset.Now.Date;
        ValidUpto = null;
        SetMessage(GspReady
            ? "Your GSP connection is set up: Create generates them now (the e-Invoice first, then the e-Way Bill)."
            : "No GSP connection is set up for this: the government portal opens to create them, then type the numbers here. Or skip and do it later from GST & Compliance.");

        // RunContinuationsAsynchronously keeps the caller's print from running inline inside
        // Finish, which is called from command handlers and key handling while the sheet is still
        // updating.
        _done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        IsOpen = true;
        // Suspends the caller until Finish resolves the task, through Create, Save, Skip or Esc.
        // The result is always true, so the caller prints whatever happened here.
        await _done.Task;
        }
        catch (Exception)
        {
            // Any failure here counts as a skip. _done may still be null if the failure came
            // before it was created, which Finish tolerates.
            Finish();
        }
    }

    /// <summary>What the bill is worth for the threshold — the party ledger's amount on the
    /// bill, else the bigger of the two totals.</summary>
    private static decimal BillValue(VoucherDto bill)
    {
        if (bill.PartyLedgerId is { } pid)
        {
            // The party ledger's line is the amount the buyer owes, tax included. For example, a
            // 1,000 sale with 180 GST gives a party line of 1,180, and 1,180 is compared with the
            // threshold.
            var party = bill.Lines.FirstOrDefault(l => l.LedgerId == pid);
            if (party is not null)
            {
                return party.Amount;
            }
        }

        // With no party line found, the larger total stands in. Debit 1,180 and credit 1,180 give
        // 1,180.
        return Math.Max(bill.DebitTotal, bill.CreditTotal);
    }

    /// <summary>The transport on the EWB (transporter, mode, distance, vehicle, document) as
    /// entered on the sheet.</summary>
    private EWayBillTransportDetails Transport()
    {
        // The transporter ID is trimmed and upper-cased, so "  29abc " is sent as "29ABC".
        var transporterId = string.IsNullOrWhiteSpace(TransporterId) ? null : TransporterId!.Trim().ToUpperInvariant();
        var transporterName = string.IsNullOrWhiteSpace(TransporterName) ? null : TransporterName!.Trim();
        var mode = TransportMode;
        // Distance is sent in whole kilometres. 12.5 becomes 13, and a negative entry becomes 0.
        var distanceKm = Math.Max(0m, Math.Round(DistanceKm, MidpointRounding.AwayFromZero));
        var vehicle = EComplianceRules.NormaliseVehicle(VehicleNumber);
        // Only the exact "Over Dimensional Cargo" text maps to "O". Every other value is sent as
        // "R".
        var vehicleType = VehicleType == VehicleTypes[1] ? "O" : "R";
        var docNo = string.IsNullOrWhiteSpace(TransportDocNo) ? null : TransportDocNo!.Trim();
        var docDate = TransportDocDate is null ? (DateOnly?)null : DateOnly.FromDateTime(TransportDocDate.Value.Date);
        return new EWayBillTransportDetails(transporterId, transporterName, mode, distanceKm,
            vehicle, vehicleType, docNo, docDate);
    }

    private string? TransportProblem()
    {
        // Transport is only checked while an e-Way Bill is still outstanding. An e-Invoice-only
        // bill passes with empty fields.
        if (!NeedsEWayBill || EWayBillDone)
        {
            return null;
        }

        // Road needs a vehicle number that still has content after normalising, or a transporter
        // ID. The other modes need the transport document number instead.
        if (TransportMode == "Road"
            && string.IsNullOrWhiteSpace(EComplianceRules.NormaliseVehicle(VehicleNumber))
            && string.IsNullOrWhiteSpace(TransporterId))
        {
            return "For road transport enter the vehicle number (or the transporter ID if the transporter fills it in).";
        }

        if (TransportMode != "Road" && string.IsNullOrWhiteSpace(TransportDocNo))
        {
            return $"For {TransportMode.ToLowerInvariant()} transport enter the transport document number (RR / airway bill / bill of lading).";
        }

        return null;
    }

    /// <summary>With a GSP connection: generate the documents right here; without one: open
    /// the portals for the manual entry.</summary>
    [RelayCommand]
    public async Task CreateAsync()
    {
        if (_bill is null || IsBusy)
        {
            return;
        }
        // The transport check runs before choosing between GSP and portal, so the saved JSON is
        // never built from incomplete transport.
        if (TransportProblem() is { } transportProblem)
        {
            SetMessage(transportProblem, true);
            return;
        }
        if (!GspReady)
        {
            await OpenPortalsAsync();
            return;
        }

        IsBusy = true;
        try
        {
            // The e-Invoice goes first. If the e-Way Bill call then fails, EInvoiceDone stays
            // true, so Create again retries only the e-Way Bill and does not ask for a second IRN.
            if (NeedsEInvoice && !EInvoiceDone)
            {
                SetMessage("Generating the e-Invoice (IRN)...");
                var irp = await _client.Compliance.GenerateEInvoiceViaGspAsync(_companyId, _bill.Id);
                EInvoiceDone = true;
                Irn = irp.Irn;
                AckNo = irp.AckNo;
            }

            if (NeedsEWayBill && !EWayBillDone)
            {
                SetMessage("Generating the e-Way Bill...");
                var ewb = await _client.Compliance.GenerateEWayBillViaGspAsync(_companyId, _bill.Id, Transport());
                EWayBillDone = true;
                EWayBillNo = ewb.EwbNumber;
            }

            // Short trims the IRN in the message. A 64-character IRN shows as its first 12
            // characters followed by "...".
            SetMessage($"Done{(EInvoiceDone ? $" - IRN {Short(Irn)}" : string.Empty)}{(EWayBillDone ? $" - e-Way Bill {EWayBillNo}" : string.Empty)}. Printing the bill...");
            // The sheet closes only after every needed document succeeded. A failure leaves it
            // open with the error shown below.
            Finish();
        }
        catch (Exception ex)
        {
            // GSP refuses -> the manual way is one click away, not a dead end
            SetMessage($"The GST portal did not accept it: {ErpApi.Friendly(ex)} - correct it and Create again, use the portal yourself (Open the portal), or Skip and finish it later from GST & Compliance.", true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Open the portal(s) in the browser and switch the sheet to the manual entry.</summary>
    [RelayCommand]
    public async Task OpenPortalsAsync()
    {
        if (_bill is null || IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var notes = new List<string>();

            // The JSON step has its own catch, so a failure to build or write it still opens the
            // portal and switches to manual entry.
            if (NeedsEWayBill && !EWayBillDone)
            {
                // the short JSON for upload to the EWB portal; the record is recorded in ERP too
                try
                {
                    var det = await _client.Compliance.GenerateEWayBillJsonAsync(_companyId, _bill.Id, Transport());
                    var dir = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElraTro", "e-Way Bill");
                    System.IO.Directory.CreateDirectory(dir);
                    // Characters not allowed in file names become '_'. A voucher "S/12" is saved
                    // as "EWB S_12.json", and a later run for the same number overwrites it.
                    var safe = string.Concat(_bill.VoucherNumber.Select(c =>
                        System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                    JsonFile = System.IO.Path.Combine(dir, $"EWB {safe}.json");
                    await System.IO.File.WriteAllTextAsync(JsonFile,
                        System.Text.Json.JsonSerializer.Serialize(det, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                    notes.Add($"e-Way Bill request saved for upload: {JsonFile}");
                    // Generating the JSON also records an e-Way Bill entry in ERP. Its id is
                    // looked up now so Save can acknowledge that same record.
                    _eWayRecordId = await FindEWayRecordAsync();
                }
                catch (Exception ex)
                {
                    notes.Add($"The e-Way Bill request could not be prepared ({ErpApi.Friendly(ex)}) - enter it on the portal.");
                }

                // The browser opens even when the JSON could not be saved.
                OpenUrl("https://ewaybillgst.gov.in");
            }

            if (NeedsEInvoice && !EInvoiceDone)
            {
                OpenUrl("https://einvoice1.gst.gov.in");
            }

            // Manual mode switches Enter to Save and shows the number fields.
            IsManual = true;
            SetMessage(string.Join(" ", notes.Prepend("The portal is open in your browser. Create the document there, then type the numbers below and Save.")));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<Guid?> FindEWayRecordAsync()
    {
        if (_bill is null)
        {
            return null;
        }

        // The register is searched for the bill's own date only. If several records exist for the
        // bill, the newest by GeneratedAtUtc is taken.
        var register = await _client.Compliance.GetEWayBillRegisterAsync(_companyId, _bill.VoucherDate, _bill.VoucherDate);
        return register.Records
            .Where(r => r.VoucherId == _bill.Id)
            .OrderByDescending(r => r.GeneratedAtUtc)
            .FirstOrDefault()?.Id;
    }

    /// <summary>Record the portal-issued numbers on the bill's compliance record.</summary>
    [RelayCommand]
    public async Task SaveNumbersAsync()
    {
        if (_bill is null || IsBusy)
        {
            return;
        }

        // Any filled section is saved (filling the IRN and skipping the e-Way Bill is valid —
        // it stays awaiting the EWB); blank sections keep their status already shown.
        var wantIrn = NeedsEInvoice && !EInvoiceDone && !string.IsNullOrWhiteSpace(Irn);
        var wantEwb = NeedsEWayBill && !EWayBillDone && !string.IsNullOrWhiteSpace(EWayBillNo);
        if (!wantIrn && !wantEwb)
        {
            SetMessage("Type the IRN and / or the e-Way Bill number from the portal - or Skip to finish later.", true);
            return;
        }
        if (wantIrn && !EComplianceRules.IsValidIrn(Irn!))
        {
            SetMessage("The IRN is 64 letters and digits (0-9, a-f) - copy it from the portal.", true);
            return;
        }
        if (wantEwb && !EComplianceRules.IsValidEWayBillNo(EWayBillNo!))
        {
            SetMessage("The e-Way Bill number is 12 digits.", true);
            return;
        }

        IsBusy = true;
        try
        {
            if (wantIrn)
            {
                // The IRN is stored trimmed and lower-cased, matching the 0-9, a-f form IsValidIrn
                // accepts.
                await _client.Compliance.AcknowledgeEInvoiceAsync(_companyId, _bill.Id,
                    Irn!.Trim().ToLowerInvariant(),
                    string.IsNullOrWhiteSpace(AckNo) ? null : AckNo!.Trim(),
                    AckDate is null ? null : DateOnly.FromDateTime(AckDate.Value.Date));
                EInvoiceDone = true;
            }

            if (wantEwb)
            {
                // The id found during the portal step is reused. Otherwise it is looked up now,
                // for example when the user typed numbers straight away.
                _eWayRecordId ??= await FindEWayRecordAsync();
                if (_eWayRecordId is null)
                {
                    // no record yet (e.g. only the numbers are being entered, no portal step) -> make one
                    await _client.Compliance.GenerateEWayBillJsonAsync(_companyId, _bill.Id, Transport());
                    _eWayRecordId = await FindEWayRecordAsync();
                }

                if (_eWayRecordId is null)
                {
                    // The throw lands in the catch below as "Not saved". By then the e-Invoice may
                    // already be saved and marked done.
                    throw new InvalidOperationException("The e-Way Bill record could not be found.");
                }

                await _client.Compliance.AcknowledgeEWayBillAsync(_companyId, _bill.Id, _eWayRecordId.Value,
                    EWayBillNo!.Trim(),
                    DateOnly.FromDateTime((EWayBillDate ?? DateTimeOffset.Now).Date),
                    ValidUpto is null ? null : DateOnly.FromDateTime(ValidUpto.Value.Date));
                EWayBillDone = true;
            }

            // A partial save keeps the sheet open for the document still outstanding.
            if ((NeedsEInvoice && !EInvoiceDone) || (NeedsEWayBill && !EWayBillDone))
            {
                SetMessage($"Saved. {(NeedsEInvoice && !EInvoiceDone ? "The e-Invoice is still to do." : "The e-Way Bill is still to do.")} Type it, or Skip to finish later.");
                return;
            }

            SetMessage("Saved on the bill. Printing...");
            Finish();
        }
        catch (Exception ex)
        {
            SetMessage($"Not saved: {ErpApi.Friendly(ex)}", true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public void Skip() => Finish();

    private void Finish()
    {
        IsOpen = false;
        IsManual = false;
        // TrySetResult tolerates a second Finish, for example Esc after Create. Clearing _done
        // makes later calls no-ops until the next run.
        _done?.TrySetResult(true);
        _done = null;
    }

    private void SetMessage(string text, bool error = false)
    {
        Message = text;
        IsError = error;
    }

    private static string Short(string? irn)
        => string.IsNullOrEmpty(irn) ? string.Empty : irn.Length <= 12 ? irn : irn[..12] + "...";

    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // no browser available
        }
    }

    /// <summary>Host window hook: Esc = Skip, Enter = Create / Save.</summary>
    public bool HandleKey(Key key)
    {
        if (!IsOpen)
        {
            return false;
        }

        if (key == Key.Escape)
        {
            Skip();
            return true;
        }

        if (key == Key.Enter)
        {
            if (IsManual)
            {
                // Fire and forget. The IsBusy guard at the start of each command ignores a
                // repeated Enter while a call is running; errors are shown by the command itself.
                _ = SaveNumbersAsync();
            }
            else
            {
                _ = CreateAsync();
            }

            return true;
        }

        return false;
    }
}
