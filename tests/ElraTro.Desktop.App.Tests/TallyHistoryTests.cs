/*
 * Checks that one Sync Now against a TallyServer process leaves exactly one history row, closed as
 * a success with the counts it created. The test posts two ledgers and four vouchers to that
 * server over HTTP, saves the screen's configuration and runs the sync. It then reloads the logs,
 * and both the status text and the single log row must report 2 masters and 4 vouchers.
 */
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Tests;

/// <summary>The Tally screen's history after a Sync Now that pulls masters and vouchers from the Tally stand-in.</summary>
public class TallyHistoryTests(HostFixture host) : IClassFixture<HostFixture>
{
    /// <summary>
    /// Builds one balanced two-line voucher message. The debit ledger carries the negative amount
    /// and the credit ledger the positive one, so each voucher nets to zero: 1200m gives -1200 and
    /// 1200. The voucher number also forms its GUID, so S-1 becomes tally-S-1.
    /// </summary>
    private static string Voucher(string type, string number, string debit, string credit, decimal amount) => $"""
        <TALLYMESSAGE><VOUCHER VCHTYPE="{type}"><DATE>20250601</DATE><GUID>tally-{number}</GUID><VOUCHERTYPENAME>{type}</VOUCHERTYPENAME><VOUCHERNUMBER>{number}</VOUCHERNUMBER>
          <ALLLEDGERENTRIES.LIST><LEDGERNAME>{debit}</LEDGERNAME><ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE><AMOUNT>-{amount}</AMOUNT></ALLLEDGERENTRIES.LIST>
          <ALLLEDGERENTRIES.LIST><LEDGERNAME>{credit}</LEDGERNAME><ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE><AMOUNT>{amount}</AMOUNT></ALLLEDGERENTRIES.LIST></VOUCHER></TALLYMESSAGE>
        """;

    [Fact]
    public async Task A_sync_now_with_vouchers_closes_its_history_row_as_success_with_its_counts()
    {
        var s = await SignedInCompany.OpenAsync(host, "Tally History Traders");
        await using var tally = await StandIn.StartAsync("TallyServer", "--company", "Tally Books");
        // Only the two ledgers travel as masters. The receipts post to Cash, which is not sent, so
        // the masters count the sync reports comes from these two alone.
        using (var http = new HttpClient())
            await http.PostAsync(tally.Url, new StringContent($"""
                <ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDATA>
                <TALLYMESSAGE><LEDGER NAME="Chamundi Traders"><PARENT>Sundry Debtors</PARENT></LEDGER></TALLYMESSAGE>
                <TALLYMESSAGE><LEDGER NAME="Vessel Sales"><PARENT>Sales Accounts</PARENT></LEDGER></TALLYMESSAGE>
                {Voucher("Sales", "S-1", "Chamundi Traders", "Vessel Sales", 1200m)}{Voucher("Sales", "S-2", "Chamundi Traders", "Vessel Sales", 800m)}
                {Voucher("Receipt", "R-1", "Cash", "Chamundi Traders", 500m)}{Voucher("Receipt", "R-2", "Cash", "Chamundi Traders", 700m)}
                </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
                """));
        // Auto sync off, so the server's scheduler (every 30 s) adds no history row of its own beside the Sync Now.
        var vm = new TallyImportViewModel(s.Client, s.Settings) { TallyServerUrl = tally.Url, TallyCompanyName = "Tally Books", SyncVouchersEnabled = true, AutoSyncEnabled = false };
        await vm.SaveConfigurationAsync();
        await vm.SyncNowAsync();
        // 2 masters are the two ledgers; 4 vouchers are S-1, S-2, R-1 and R-2.
        Assert.Equal("Sync Complete: 2 masters, 4 vouchers created.", vm.StatusMessage);

        await vm.LoadLogsAsync();

        // Assert.Single fails if any other row exists, such as one from the scheduler, which is
        // why auto sync is turned off above.
        var log = Assert.Single(vm.LogsList);
        Assert.Equal(("Success", 2, 4), (log.Status, log.MastersCreated, log.VouchersCreated));
        // A set EndTime shows that the row was closed when the sync finished, not left open.
        Assert.NotNull(log.EndTime);
    }
}
