/*
 * Covers stores and small services that keep local state. These are the JSON settings file and its
 * shared-settings export, count and BOM sheets in xlsx and CSV, LAN pairing and client tracking,
 * licence import and validation, the working date and the support checkup ranking. xUnit builds a
 * new class instance per test, so each test gets a fresh temporary directory from the field
 * initialiser. Dispose deletes that directory with everything written inside it.
 */
using ElraTro.Desktop.Core.Inventory;
using ElraTro.Desktop.Core.Lan;
using ElraTro.Desktop.Core.Licensing;
using ElraTro.Desktop.Core.Masters;
using ElraTro.Desktop.Core.Session;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Support;

namespace ElraTro.Desktop.Core.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("core-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Settings_survive_a_restart_and_import_never_overwrites_local_choices()
    {
        var path = Path.Combine(_dir, "settings.json");
        // Values are written through the interface and read back through a new instance on the
        // same path. This shows that each Set and Remove reaches the file, not only memory.
        ISettingsStore store = new LocalSettingsStore(path);
        store.Set("pos.columns", "qty,rate");
        store.Set("ToolbarExpanded", true);
        store.Set("pos.copies", 2);
        store.Set("pos.gone", "x");
        store.Remove("pos.gone");

        var reopened = new LocalSettingsStore(path);
        Assert.Equal("qty,rate", reopened.Get<string>("pos.columns"));
        Assert.True(reopened.Get<bool>("ToolbarExpanded"));
        Assert.Equal(2, reopened.Get<int>("pos.copies"));
        Assert.False(reopened.Has("pos.gone"));
        // A missing key returns the supplied default instead of throwing.
        Assert.Equal(7, reopened.Get("missing", 7));

        var other = new LocalSettingsStore(Path.Combine(_dir, "other.json"));
        other.Set("pos.columns", "rate");                       // this PC's own choice
        // Apply leaves pos.columns alone because this store already holds its own value. The key
        // removed earlier is absent from the export. printerExists answers true for any name here.
        var applied = SharedClientSettings.Apply(other, SharedClientSettings.Export(reopened), printerExists: _ => true);
        Assert.Equal(2, applied);                               // ToolbarExpanded and pos.copies
        Assert.Equal("rate", other.Get<string>("pos.columns"));
    }

    [Fact]
    public void Count_sheet_written_as_xlsx_reads_back_and_matches_items()
    {
        var path = Path.Combine(_dir, "count.xlsx");
        var rice = new CountItem(Guid.NewGuid(), "Rice 5kg", "R-5", "8901234567890");
        var oil = new CountItem(Guid.NewGuid(), "Oil 1L", "O-1", "");
        // The last column is the counted quantity. The two rice rows count 4 and 6.5, the oil row
        // counts -1, and the X-9 row names no known item.
        SheetIo.Write(path, "Count Sheet", PhysicalCount.SheetHeaders,
        [
            ["R-5", "Rice 5kg", "Grains", "Bag", 10m, 4m],
            ["", "Rice 5kg", "Grains", "Bag", 10m, 6.5m],
            ["O-1", "Oil 1L", "Oils", "Btl", 3m, -1m],
            ["X-9", "Unknown", "", "", 0m, 1m],
        ]);

        var sheet = SheetIo.Read(path);
        Assert.Equal(PhysicalCount.SheetHeaders, sheet[0]);
        // The second rice row still matches although its code is blank. A negative count becomes a
        // problem instead of a count, and unmatched rows are listed by item name.
        var import = PhysicalCount.ImportSheet(sheet, [rice, oil]);

        Assert.Equal(10.5m, import.Counted[rice.Id]);           // two lines for one item add up
        Assert.False(import.Counted.ContainsKey(oil.Id));
        Assert.Single(import.Problems);                          // negative count
        Assert.Equal(["Unknown"], import.Unmatched);
    }

    [Fact]
    public void Csv_sheet_keeps_quoted_commas_and_quotes()
    {
        var path = Path.Combine(_dir, "bom.csv");
        // The CSV holds a quoted name containing a comma, a quoted quantity with a thousands
        // separator, a note with doubled quotes and a row of empty cells.
        File.WriteAllText(path, "FinishedGoodName,ComponentItemName,Component Qty,Notes\r\n\"Chapati, Pack\",Wheat Flour,\"1,250.5\",\"say \"\"hi\"\"\"\r\n,,,\r\n");

        var rows = BomSheet.Parse(SheetIo.Read(path), out var error);

        Assert.Null(error);
        var row = Assert.Single(rows);
        // The all-empty row yields no BOM line, and the quantity text 1,250.5 is read as 1250.5.
        Assert.Equal(("Chapati, Pack", 1250.5m, "say \"hi\""), (row.FinishedGoodName, row.ComponentQuantity, row.Notes));
    }

    [Fact]
    public void Pairing_code_pairs_one_machine_only()
    {
        var pairing = new LanPairingService();
        var code = pairing.GeneratePairingCode();

        Assert.Matches("^[0-9]{6}$", code.Code);
        // The wrong guess is chosen to differ from the real code, and failing it does not stop the
        // real code from pairing afterwards. Surrounding spaces are trimmed. Once PC-2 holds the
        // code, a second machine is refused.
        Assert.False(pairing.ValidatePairingCode("000000" == code.Code ? "111111" : "000000", "PC-2"));
        Assert.True(pairing.ValidatePairingCode(" " + code.Code + " ", "PC-2"));
        Assert.False(pairing.ValidatePairingCode(code.Code, "PC-3"));
    }

    [Fact]
    public void Stale_lan_clients_are_pruned_with_a_disconnect_event()
    {
        var registry = new LanClientRegistry();
        var gone = new List<string>();
        registry.ClientDisconnected += gone.Add;
        // The first client was last seen five minutes ago and the second just now. Pruning drops
        // only the first and raises ClientDisconnected with its id.
        registry.RegisterClient(new LanConnectedClient("pc1", "PC1", "10.0.0.5", "asha", "1.0", DateTimeOffset.UtcNow.AddMinutes(-5)));
        registry.RegisterClient(new LanConnectedClient("pc2", "PC2", "10.0.0.6", "ravi", "1.0", DateTimeOffset.UtcNow));

        registry.PruneStaleClients();

        Assert.Equal(["pc1"], gone);
        Assert.Equal("pc2", Assert.Single(registry.GetActiveClients()).Id);
    }

    [Fact]
    public void Licence_checks_fail_closed()
    {
        ILicenceService licences = new LicenceService();
        Assert.Equal(LicenceStatus.Missing, licences.ValidateLicence(null).Status);
        Assert.Null(licences.ImportLicenceJson("not json"));

        var forged = new LicenceFile
        {
            CompanyGstin = "33ABCDE1234F1Z5", CompanyName = "Sri Lakshmi Traders", MachineFingerprint = "*",
            Edition = "Pro", SeatCount = 5, ExpiresAtUtc = DateTimeOffset.UtcNow.AddYears(1),
            Signature = Convert.ToBase64String(new byte[64]),
        };
        // Export and import keep every signed field, so GetDataToSign matches. Validation still
        // refuses the record, as it does one whose signature is empty.
        var roundTripped = licences.ImportLicenceJson(licences.ExportLicenceJson(forged))!;
        Assert.Equal(forged.GetDataToSign(), roundTripped.GetDataToSign());
        Assert.Equal(LicenceStatus.InvalidSignature, licences.ValidateLicence(roundTripped).Status);
        Assert.Equal(LicenceStatus.InvalidSignature, licences.ValidateLicence(new LicenceFile { Signature = "" }).Status);
    }

    [Fact]
    public void Working_date_returns_to_today_when_today_is_chosen()
    {
        var today = new DateOnly(2025, 4, 3);
        // The clock is a delegate returning a fixed day, so IsToday does not depend on when the
        // test runs.
        IWorkingDateService date = new WorkingDateService(() => today);
        date.Set(today.AddDays(-2));
        Assert.False(date.IsToday);
        Assert.Equal(today.AddDays(-2), date.Date);
        date.ResetToToday();
        Assert.True(date.IsToday);
    }

    [Fact]
    public void Checkup_reports_the_worst_status()
    {
        CheckResult R(CheckStatus s) => new("id", "t", s, "d");
        // Skip ranks no higher than Ok, and the result is the most severe of Ok, Warn and Fail
        // found in the list.
        Assert.Equal(CheckStatus.Ok, SupportCheckup.Worst([R(CheckStatus.Ok), R(CheckStatus.Skip)]));
        Assert.Equal(CheckStatus.Warn, SupportCheckup.Worst([R(CheckStatus.Warn), R(CheckStatus.Ok)]));
        Assert.Equal(CheckStatus.Fail, SupportCheckup.Worst([R(CheckStatus.Warn), R(CheckStatus.Fail)]));
    }
}
