/*
 * Runs Sync Center's Tally export job end to end. HqFixture enrols a branch at HQ, and an export
 * profile named "Daily to Tally" is saved for it with a chosen Tally company. One 500 journal
 * voucher is then posted in the HQ company. TallyExportRunner.RunAsync is called with the enrolled
 * settings and the URL of the TallyServer process from TallyStubFixture. Two cases are covered:
 * the open company, where the load succeeds, and a company Tally does not have open, where the run
 * fails.
 */
using BranoRel.Application.Features.TallyImport.AutoExport;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using ElraTro.Desktop.SyncCenter.Services;

namespace ElraTro.Desktop.SyncCenter.Tests;

/// <summary>MainViewModel's Tally job (Run now → TallyExportRunner.RunAsync with the Tally URL of its Tally tab).</summary>
public class TallyExportTests(HqFixture hq, TallyStubFixture tally) : IClassFixture<HqFixture>, IClassFixture<TallyStubFixture>
{
    private async Task<SyncCenterSettings> BranchWithExportAsync(string company, string branchCode, string tallyCompany)
    {
        var (settings, owner, client) = await hq.EnrolledBranchAsync(company, branchCode);
        // The profile is posted through the owner's HttpClient, whose base address is already the
        // company's API path, so "tally-auto-export" resolves under it.
        await HqFixture.PostAsync<TallyExportProfileDto>(owner, "tally-auto-export", new SaveTallyExportProfileRequest(
            "Daily to Tally", true, settings.BranchId, [], false, tallyCompany, false, true, new DateOnly(2025, 5, 1), 60));

        // The voucher goes into the HQ company from the enrolment, through the owner's signed-in
        // client.
        var companyId = settings.HqCompanyId;
        var ledgers = (await client.Ledgers.GetAllAsync(companyId)).Items;
        var journal = (await client.VoucherTypes.GetAllAsync(companyId)).Single(t => t.Name == "Journal");
        await client.Vouchers.CreateAsync(companyId, new CreateVoucherCommand(
            companyId, journal.Id, new DateOnly(2025, 5, 2), "To Tally", null, null, Guid.NewGuid(),
            [
                new VoucherLineInput(ledgers.Single(l => l.Name == "Purchase Account").Id, BalanceType.Debit, 500m, null),
                new VoucherLineInput(ledgers.Single(l => l.Name == "Sales Account").Id, BalanceType.Credit, 500m, null),
            ]));
        return settings;
    }

    [Fact]
    public async Task Run_now_loads_HQs_masters_and_vouchers_into_the_open_Tally_company_and_reports_to_HQ()
    {
        var settings = await BranchWithExportAsync("Tally Export Traders", "TX01", TallyStubFixture.OpenCompany);

        var result = await TallyExportRunner.RunAsync(settings, tally.Url, runAll: true);

        Assert.Equal(1, result.Ran);
        Assert.Equal(0, result.Failed);
        var message = Assert.Single(result.Messages);
        // The message must show at least one created item, with no leading zero, and zero updated.
        // It must also show exactly the one voucher posted in setup, e.g. "Daily to Tally: Loaded
        // into Tally: 7 created, 0 updated (1 voucher(s) sent)."
        Assert.Matches(@"^Daily to Tally: Loaded into Tally: [1-9]\d* created, 0 updated \(1 voucher\(s\) sent\)\.$", message);
        var row = Assert.Single(result.Rows);
        // Companies on the row is the Tally company name from the profile.
        Assert.Equal(TallyStubFixture.OpenCompany, row.Companies);
        Assert.StartsWith("✓ Loaded into Tally", row.Status);
    }

    [Fact]
    public async Task A_Tally_company_that_is_not_open_fails_the_export_and_HQ_is_told()
    {
        var settings = await BranchWithExportAsync("Closed Tally Traders", "TX02", "Closed Co");

        var result = await TallyExportRunner.RunAsync(settings, tally.Url, runAll: true);

        Assert.Equal(1, result.Failed);
        Assert.Contains("Tally company \"Closed Co\" is not open in Tally", Assert.Single(result.Messages));
        // The row status starts with a cross mark even though the text reads "Up to date".
        Assert.StartsWith("✗ Up to date", Assert.Single(result.Rows).Status);
    }
}
