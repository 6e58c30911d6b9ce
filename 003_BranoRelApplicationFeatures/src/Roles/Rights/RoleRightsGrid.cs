/*
 * Lays out a role's user rights as five tabs of rows, one row per voucher type, master, permission
 * group, report or policy switch, all from one fixed catalogue built when the type is first used.
 * Read turns a role's effective permissions, facility rules, report keys and security policies
 * into ticked cells. GrantsOf collects the ticked cells per row key, and Normalise checks them and
 * fills in the cells they depend on. Write then turns them back into permission keys, facility
 * deny rules, report keys and policies on the role. LockFor marks the cells whose keys the editing
 * user does not hold, and NamesOf turns permission keys back into row names.
 */
using BranoRel.Application.Features.Roles.Common;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Roles.Rights;

/// <summary>
/// The User rights screen as a data table: every row is one thing that can be switched on or off —
/// a voucher type, a master, a report, another area or an advanced switch — and its columns
/// (Open / Add / Edit / Delete, Change, Allowed) read and write the role's own grants.
/// </summary>
public static class RoleRightsGrid
{
    /// <summary>
    /// Column keys are compared ordinally wherever they are used: in the Permissions maps, in the
    /// cells of each row and in the grants passed to Normalise and Write. A report row stores its
    /// single "Allowed" tick under Open, and a policy row stores its tick under Allow.
    /// </summary>
    public const string Open = "open";
    public const string Add = "add";
    public const string Edit = "edit";
    public const string Delete = "delete";

    /// Other columns a row in Others or Advanced carries.
    public const string Change = "change";
    public const string Allow = "allow";

    /// <summary>
    /// Build picks a tab's rows by comparing Line.Tab with these keys, so a line whose tab matches
    /// none of them is never shown.
    /// </summary>
    public const string TabMasters = "masters";
    public const string TabTransactions = "transactions";
    public const string TabReports = "reports";
    public const string TabOthers = "others";
    public const string TabAdvanced = "advanced";

    /// <summary>A row's column keys mapped to the permission keys each column grants.</summary>
    private static Dictionary<string, string[]> P(params (string Open, string[] Permissions)[] map)
        => map.ToDictionary(m => m.Open, m => m.Permissions);

    /// <summary>One voucher type.</summary>
    private static Line V(string category, string name, string group) =>
        new("voucher:" + category, name, TabTransactions, group, Kind.Voucher, Facility: "Vouchers." + category);

    /// <summary>One master — its facility and its view / manage permissions.</summary>
    private static Line M(string key, string name, string group,
        string facility, string view, string manage) =>
        new("master:" + key, name, TabMasters, group, Kind.Master,
            Facility: facility, ViewPermission: view, ManagePermission: manage);

    /// <summary>
    /// A row with a view permission on Open and one manage permission behind Add, Edit and Delete.
    /// </summary>
    private static Line Crud(string tab, string key, string name, string group,
        string view, string manage, string? note = null) =>
        new(key, name, tab, group, Kind.Permission,
            Permissions: P((Open, [view]), (Add, [manage]), (Edit, [manage]), (Delete, [manage])),
            Note: note);

    /// <summary>
    /// Rows appear on their tab in the order they are added here, and report rows are appended last
    /// in the catalogue's order. Row keys must be unique, because LockFor and Normalise build
    /// dictionaries keyed on them. Policy names must also stay unique and present, because Write
    /// finds each policy row with First.
    /// </summary>
    static List<Line> BuildLines()
    {
        var lines = new List<Line>();

        // ---- Masters ----
        lines.Add(M("ledgers", "Ledgers (customers, suppliers, accounts)", "Accounts",
            "Masters.Ledgers", "Ledgers.View", "Ledgers.Manage"));
        lines.Add(M("groups", "Account groups", "Accounts",
            "Masters.AccountGroups", "AccountGroups.View", "AccountGroups.Manage"));
        lines.Add(M("cost-centres", "Cost centres", "Accounts",
            "Masters.CostCentres", "CostCentres.View", "CostCentres.Manage"));
        // Stock items, item groups, units, bills of materials and price lists share Inventory.View
        // and Inventory.Manage. Write grants the shared key when any one of these rows ticks the
        // column, and the differences between the rows are carried only by each row's own facility
        // rules.
        lines.Add(M("items", "Stock items", "Inventory",
            "Masters.StockItems", "Inventory.View", "Inventory.Manage"));
        lines.Add(M("item-groups", "Item groups & stock categories", "Inventory",
            "Masters.StockItemGroups", "Inventory.View", "Inventory.Manage"));
        lines.Add(M("units", "Units", "Inventory",
            "Masters.Units", "Inventory.View", "Inventory.Manage"));
        lines.Add(M("bom", "Bill of materials", "Inventory",
            "Masters.BillOfMaterials", "Inventory.View", "Inventory.Manage"));
        lines.Add(M("price-lists", "Price lists", "Inventory",
            "Masters.PriceLists", "Inventory.View", "Inventory.Manage"));
        // A Crud row in the Masters tab is a permission row, and its columns are the keys of its
        // map: Open, Add, Edit and Delete. Add, Edit and Delete grant the same manage key, so
        // LinkedOf links them and Normalise ticks all three when any one is ticked.
        lines.Add(Crud(TabMasters, "perm:salesmen", "Salesmen", "Others",
            "Salesmen.View", "Salesmen.Manage"));
        lines.Add(Crud(TabMasters, "perm:contacts", "Contacts", "Others",
            "Contacts.View", "Contacts.Manage"));
        lines.Add(Crud(TabMasters, "perm:loyalty", "Loyalty & offers", "Others",
            "Loyalty.View", "Loyalty.Manage"));

        // ---- Transactions ----
        lines.Add(V("PosInvoice", "POS billing", "Sales"));
        lines.Add(V("Sales", "Sales invoice", "Sales"));
        lines.Add(V("CreditNote", "Sales return (credit note)", "Sales"));
        lines.Add(V("Purchase", "Purchase", "Purchase"));
        lines.Add(V("DebitNote", "Purchase return (debit note)", "Purchase"));
        lines.Add(V("Receipt", "Receipt", "Accounts"));
        lines.Add(V("Payment", "Payment", "Accounts"));
        lines.Add(V("Contra", "Contra (cash / bank transfer)", "Accounts"));
        lines.Add(V("Journal", "Journal", "Accounts"));
        lines.Add(V("ReversingJournal", "Reversing journal", "Accounts"));
        lines.Add(V("Memorandum", "Memorandum", "Accounts"));
        lines.Add(V("StockJournal", "Stock journal / transfer", "Inventory"));
        lines.Add(V("PhysicalStock", "Physical stock", "Inventory"));
        lines.Add(V("ManufacturingJournal", "Manufacturing journal", "Inventory"));
        lines.Add(V("MaterialIn", "Material in", "Inventory"));
        lines.Add(V("MaterialOut", "Material out", "Inventory"));
        lines.Add(Crud(TabTransactions, "perm:transfers", "Inter-branch transfers", "Branches",
            "InterBranchTransfers.View", "InterBranchTransfers.Manage"));
        // This row has only Open and Add, so its Edit and Delete cells are never built, and
        // Normalise rejects a grant that names either of them.
        lines.Add(new Line("perm:payment-proposals", "Payment proposals", TabTransactions, "Accounts", Kind.Permission,
            Permissions: P((Open, ["PaymentApprovals.View"]), (Add, ["PaymentApprovals.Propose"]))));
        lines.Add(Crud(TabTransactions, "perm:barcode", "Barcode / label printing", "Inventory",
            "BarcodePrinting.View", "BarcodePrinting.Manage"));

        // ---- Others ----
        lines.Add(new Line("perm:company", "Company details & settings", TabOthers, "Company", Kind.Permission,
            Permissions: P((Open, ["Companies.View"]), (Change, ["Companies.Manage"]))));
        // This row has no Open entry, so Normalise adds no Open for Change, and Read checks only
        // Users.Manage.
        lines.Add(new Line("perm:users", "Users", TabOthers, "Security", Kind.Permission,
            Permissions: P((Change, ["Users.Manage"]))));
        lines.Add(new Line("perm:roles", "User rights / security roles", TabOthers, "Security", Kind.Permission,
            Permissions: P((Change, ["Roles.Manage"]))));
        lines.Add(new Line("perm:audit", "Audit log", TabOthers, "Security", Kind.Permission,
            Permissions: P((Open, ["AuditLog.View"]))));
        // The three columns here grant distinct keys, so nothing is linked. Change and Delete
        // still pull in Open, so ticking Delete alone yields RecycleBin.View plus
        // RecycleBin.Purge.
        lines.Add(new Line("perm:recycle", "Recycle bin", TabOthers, "Security", Kind.Permission,
            Permissions: P((Open, ["RecycleBin.View"]), (Change, ["RecycleBin.Restore"]), (Delete, ["RecycleBin.Purge"])),
            Note: "Change = restore; Delete = remove for ever"));
        lines.Add(new Line("perm:report-design", "Report designer & report settings", TabOthers, "Reports", Kind.Permission,
            Permissions: P((Change, ["Reports.Manage"]))));
        lines.Add(new Line("perm:import", "Data import / Tally sync", TabOthers, "Data", Kind.Permission,
            Permissions: P((Change, ["DataImport.Manage"]))));
        lines.Add(new Line("perm:updates", "Install app updates", TabOthers, "Data", Kind.Permission,
            Permissions: P((Change, ["SystemUpdate.Manage"]))));
        lines.Add(new Line("perm:approval-settings", "Payment approval settings", TabOthers, "Accounts", Kind.Permission,
            Permissions: P((Change, ["PaymentApprovals.ManageSettings"]))));
        lines.Add(new Line("perm:branches", "Branches", TabOthers, "Branches", Kind.Permission,
            Permissions: P((Open, ["Branches.View"]), (Change, ["Branches.Manage"]))));
        lines.Add(new Line("perm:branch-enroll", "Enrol a branch computer", TabOthers, "Branches", Kind.Permission,
            Permissions: P((Change, ["Branches.Enroll"]))));
        lines.Add(new Line("perm:master-distribution", "Masters sent to branches", TabOthers, "Branches", Kind.Permission,
            Permissions: P((Open, ["MasterDistribution.View"]), (Change, ["MasterDistribution.Manage"]))));

        // ---- Advanced ----
        lines.Add(new Line("perm:edit-saved-bills", "Edit / cancel saved sales bills (as Settings › Sales Restrictions allows)",
            TabAdvanced, "Vouchers", Kind.Permission,
            Permissions: P((Allow, ["Vouchers.EditSavedInvoices"]))));
        // Allow columns never pull in an Open column, in Read, KeysOf and Normalise alike, so
        // these switches stand on their own.
        lines.Add(new Line("perm:approve-vouchers", "Approve vouchers and changes to saved bills",
            TabAdvanced, "Vouchers", Kind.Permission,
            Permissions: P((Allow, ["Vouchers.Approve"]))));
        lines.Add(new Line("perm:approve-payments", "Approve payment proposals",
            TabAdvanced, "Vouchers", Kind.Permission,
            Permissions: P((Allow, ["PaymentApprovals.Approve"]))));
        // A policy row has the single column Allow, and no permission keys come from it. Its
        // Policy name must match a case in Read's switch or the cell always reads unticked, and
        // Write's First lookup for it throws if the row is removed.
        lines.Add(new Line("policy:print-before-save", "Print / preview a voucher before saving it",
            TabAdvanced, "Vouchers", Kind.Policy, Policy: "SetPrintVoucherBeforeSaving"));
        lines.Add(new Line("policy:override-tax", "Change the tax details on a bill",
            TabAdvanced, "Vouchers", Kind.Policy, Policy: "AllowOverrideTaxDetails"));
        // This row is read and written inverted: ticked means the stored
        // ExcludeOnAccountBillAllocations is false.
        lines.Add(new Line("policy:on-account", "Leave an amount \"On Account\" in bill allocations",
            TabAdvanced, "Vouchers", Kind.Policy, Policy: "ExcludeOnAccountBillAllocations"));
        lines.Add(new Line("policy:save-views", "Save report settings",
            TabAdvanced, "Reports", Kind.Policy, Policy: "AllowSaveReportViews"));
        lines.Add(new Line("policy:delete-views", "Clear report settings",
            TabAdvanced, "Reports", Kind.Policy, Policy: "AllowDeleteReportViews"));
        // The Advanced tab also holds permission rows such as this one, which grants
        // Reports.ConsolidatedView through its Allow cell.
        lines.Add(new Line("perm:consolidated", "Branch consolidated reports (HQ)",
            TabAdvanced, "Reports", Kind.Permission,
            Permissions: P((Allow, ["Reports.ConsolidatedView"]))));
        lines.Add(new Line("policy:whatsapp", "Add / change the company's WhatsApp number",
            TabAdvanced, "Company", Kind.Policy, Policy: "AllowManageWhatsAppNumbers"));
        lines.Add(new Line("policy:connect", "Connect to the company from another computer (Company Connect)",
            TabAdvanced, "Company", Kind.Policy, Policy: "AllowCompanyConnect"));

        // ---- Reports ----
        lines.AddRange(ReportKeysCatalog.All.Select(r => new Line(
            "report:" + r.Key, r.Label, TabReports, r.Category, Kind.Report,
            ReportKey: r.Key, Note: r.ServerEnforced ? null : "hidden from the menu only")));
        return lines;
    }

    /// <summary>The columns one line answers: a report has only Allowed, a policy only its own grant, and the rest are the same four on a voucher and a master.</summary>
    private static IReadOnlyList<string> ColumnsOf(Line l) => l.Kind switch
    {
        Kind.Voucher or Kind.Master => [Open, Add, Edit, Delete],
        Kind.Report => [Open],
        Kind.Policy => [Allow],
        _ => [.. l.Permissions!.Keys],
    };

    /// <summary>
    /// These are the column headers for Masters and Transactions, and their keys match what
    /// ColumnsOf returns for voucher and master rows.
    /// </summary>
    private static readonly IReadOnlyList<RightsColumnDto> CrudColumns =
    [
        new RightsColumnDto(Open, "Open"), new RightsColumnDto(Add, "Add new"),
        new RightsColumnDto(Edit, "Edit"), new RightsColumnDto(Delete, "Delete / cancel"),
    ];

    /// <summary>
    /// Static initialisers run in the order they are written, so Lines must stay above
    /// ControlledPermissions, which reads it. Moved below, it would still be null at that point and
    /// the type's initialisation would fail.
    /// </summary>
    private static readonly IReadOnlyList<Line> Lines = BuildLines();

    /// <summary>Every permission key this screen manages.</summary>
    public static readonly IReadOnlySet<string> ControlledPermissions = Lines
        .SelectMany(l => l.Kind switch
        {
            Kind.Master => new[] { l.ViewPermission!, l.ManagePermission! },
            Kind.Permission => l.Permissions!.Values.SelectMany(v => v),
            _ => Array.Empty<string>(),
        })
        .Concat(new[]
        {
            "Vouchers.View", "Vouchers.Create",
            "Vouchers.Alter", "Vouchers.Delete",
            "Reports.View",
        })
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    // ------------------------------- Screen ↔ grants -------------------------------

    /// <summary>
    /// The screen as it stands for a role: each cell ticked when the role's effective permissions,
    /// facility rules, report keys and policies allow it.
    /// </summary>
    public static IReadOnlyList<RightsTabDto> Read(
        Guid roleId, IReadOnlyDictionary<Guid, ApplicationRole> roles)
    {
        // An unrestricted role shows every cell ticked, policy switches included, whatever its
        // stored policies say. The roles map must contain roleId for this indexer.
        if (SecurityRuleEvaluator.IsUnrestrictedRole(roles[roleId]))
            return Build((_, _) => true);

        // Effective permissions are resolved from roleId through the whole roles map, not from the
        // role's own keys alone.
        IReadOnlySet<string> effective = SecurityRuleEvaluator.ResolveEffectivePermissions(roleId, roles);
        bool Holds(string k) => effective.Contains(k);
        bool Access(string facility, SecurityAccessType a) =>
            SecurityRuleEvaluator.IsAccessAllowed(roleId, facility, a, roles);

        // The report keys are narrowed by the role's report facility rules. A null result is read
        // below as "every report allowed".
        IReadOnlySet<string> reports = SecurityRuleEvaluator.ApplyReportFacilityRules(
            [roleId], roles, ReportAccessResolver.ResolveEffectiveReportKeys(roleId, roles));

        var policies = SecurityRuleEvaluator.ResolveSecurityPolicies(roleId, roles);

        // Build calls this delegate once for each row and each of that row's columns.
        return Build((cell, col) =>
        {
            switch (cell.Kind)
            {
                // Each voucher column needs its general key plus Display and its own access on the
                // row's facility. Delete also needs Alter and Update, which matches Normalise
                // pairing Delete with Edit. Example: a role holding Vouchers.View and
                // Vouchers.Create with a Create rule on Vouchers.Sales reads Sales Add as unticked
                // and Purchase Add as ticked.
                case Kind.Voucher:
                    string vf = cell.Facility!;
                    return col switch
                    {
                        Open => Holds("Vouchers.View") && Access(vf, SecurityAccessType.Display),
                        Add => Holds("Vouchers.View") && Holds("Vouchers.Create") &&
                               Access(vf, SecurityAccessType.Display) && Access(vf, SecurityAccessType.Create),
                        Edit => Holds("Vouchers.View") && Holds("Vouchers.Alter") &&
                                Access(vf, SecurityAccessType.Display) &&
                                Access(vf, SecurityAccessType.Update),
                        _ => Holds("Vouchers.View") && Holds("Vouchers.Alter") && Holds("Vouchers.Delete") &&
                             Access(vf, SecurityAccessType.Display) &&
                             Access(vf, SecurityAccessType.Update) &&
                             Access(vf, SecurityAccessType.Delete),
                    };
                // Open needs the view key and Display on the facility. Add, Edit and Delete build
                // on Open plus the manage key, and Delete also needs Update.
                case Kind.Master:
                    string mf = cell.Facility!;
                    bool open = Holds(cell.ViewPermission!) && Access(mf, SecurityAccessType.Display);
                    bool manage = open && Holds(cell.ManagePermission!);
                    return col switch
                    {
                        Open => open,
                        Add => manage && Access(mf, SecurityAccessType.Create),
                        Edit => manage && Access(mf, SecurityAccessType.Update),
                        _ => manage && Access(mf, SecurityAccessType.Update) && Access(mf, SecurityAccessType.Delete),
                    };
                // A report reads as ticked only when Reports.View is held and the report key is
                // allowed, or when no key list applies.
                case Kind.Report:
                    return Holds("Reports.View") && (reports == null || reports.Contains(cell.ReportKey!));
                // An unknown policy name reads as unticked.
                case Kind.Policy:
                    return cell.Policy switch
                    {
                        "SetPrintVoucherBeforeSaving" => policies.SetPrintVoucherBeforeSaving,
                        "AllowOverrideTaxDetails" => policies.AllowOverrideTaxDetails,
                        // The switch is shown as "may leave on account", the stored policy the other way round.
                        "ExcludeOnAccountBillAllocations" => !policies.ExcludeOnAccountBillAllocations,
                        "AllowSaveReportViews" => policies.AllowSaveReportViews,
                        "AllowDeleteReportViews" => policies.AllowDeleteReportViews,
                        "AllowManageWhatsAppNumbers" => policies.AllowManageWhatsAppNumbers,
                        "AllowCompanyConnect" => policies.AllowCompanyConnect,
                        _ => false,
                    };
                // This branch handles permission rows. For any column other than Open or Allow on
                // a row that has an Open entry, the Open keys must also be held. Example: recycle
                // Delete needs RecycleBin.Purge and RecycleBin.View, while users Change needs only
                // Users.Manage.
                default:
                    // A column other than Open also needs the row's Open permissions.
                    bool master = col != Open && col != Allow && cell.Permissions!.ContainsKey(Open);
                    return cell.Permissions![col].All(Holds) && (!master || cell.Permissions[Open].All(Holds));
            }
        });
    }

    /// <summary>The permission keys a ticked cell stands for.</summary>
    static IEnumerable<string> KeysOf(Line l, string column) => l.Kind switch
    {
        Kind.Voucher => column switch
        {
            Open => ["Vouchers.View"],
            Add => ["Vouchers.View", "Vouchers.Create"],
            Edit => ["Vouchers.View", "Vouchers.Alter"],
            _ => ["Vouchers.View", "Vouchers.Alter", "Vouchers.Delete"],
        },
        Kind.Master => column == Open ? [l.ViewPermission!] : [l.ViewPermission!, l.ManagePermission!],
        Kind.Report => ["Reports.View"],
        // A column other than Open also asks for the row's Open permissions.
        Kind.Permission => l.Permissions![column]
            .Concat(column != Open && column != Allow && l.Permissions.TryGetValue(Open, out var open)
                ? open
                : []),
        _ => [],
    };

    /// <summary>Marks the cells whose keys the caller does not hold as locked, and optionally unticks them.</summary>
    public static IReadOnlyList<RightsTabDto> LockFor(
        IReadOnlyList<RightsTabDto> tabs, Func<string, bool> holds, bool untickLocked)
    {
        // This throws on duplicate line keys.
        var byKey = Lines.ToDictionary(l => l.Key, StringComparer.Ordinal);
        return tabs.Select(t => t with
        {
            Rows = t.Rows.Select(r =>
            {
                // Rows whose key is not a line are passed through unchanged.
                if (!byKey.TryGetValue(r.Key, out var line)) return r;
                // A cell is locked when the caller lacks any key KeysOf gives for it. Policy cells
                // get no keys from KeysOf, so All over nothing is true and they never lock.
                // Example: a caller holding Ledgers.View but not Ledgers.Manage gets Add, Edit and
                // Delete locked on the ledgers row, and Open stays free.
                var locked = r.Cells.Keys
                    .Where(c => !KeysOf(line, c).All(holds)).ToList();
                // A row with nothing locked is returned as it is. Otherwise Locked lists its
                // locked column keys, and with untickLocked set those cells become false while the
                // rest keep their value.
                return locked.Count == 0 ? r : r with
                {
                    Cells = untickLocked
                        ? r.Cells.ToDictionary(c => c.Key, c => c.Value && !locked.Contains(c.Key))
                        : r.Cells,
                    Locked = locked,
                };
            }).ToList(),
        }).ToList();
    }

    /// <summary>The names of the master and permission rows that stand for the given keys, or the keys themselves when none does.</summary>
    public static IReadOnlyList<string> NamesOf(IEnumerable<string> keys)
    {
        // Input keys are matched without regard to case, and duplicates collapse.
        var set = keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only master and permission rows are searched, and the keys a column implies through Open
        // count too. Example: {"Inventory.Manage"} yields the five inventory master names. Voucher
        // and report keys never match a row here, so those keys fall through to the returned key
        // list.
        var reports = Lines
            .Where(l => l.Kind is Kind.Master or Kind.Permission &&
                        ColumnsOf(l).SelectMany(c => KeysOf(l, c)).Any(set.Contains))
            .Select(l => l.Name).Distinct().ToList();
        // When no row matches, the input keys are returned deduplicated and sorted with the
        // default string comparer.
        return reports.Count > 0 ? reports : set.OrderBy(k => k).ToList();
    }

    /// <summary>Every grantable cell clear except the report-view and on-account switches.</summary>
    public static IReadOnlyList<RightsTabDto> Blank() => Build((cell, _) =>
        cell.Kind == Kind.Policy &&
        cell.Policy is "AllowSaveReportViews" or "AllowDeleteReportViews" or "ExcludeOnAccountBillAllocations");

    /// <summary>
    /// Both Read and Blank call this; value decides each cell. Locked is always null here, and
    /// LockFor fills it in afterwards.
    /// </summary>
    static IReadOnlyList<RightsTabDto> Build(Func<Line, string, bool> value)
    {
        // Each row gets cells only for its own ColumnsOf, so a row may carry fewer cells than its
        // tab has headers.
        RightsTabDto Tab(string key, string label, IReadOnlyList<RightsColumnDto> c, string? note = null) => new(key, label, c,
            Lines.Where(l => l.Tab == key).Select(l => new RightsRowDto(
                l.Key, l.Name, l.Group,
                ColumnsOf(l).ToDictionary(col => col, col => value(l, col)),
                LinkedOf(l), l.Note, null)).ToList(), note);

        // The tab order is fixed, and the Reports tab labels its Open key "Allowed".
        return
        [
            Tab(TabMasters, "Masters", CrudColumns),
            Tab(TabTransactions, "Transactions", CrudColumns,
                note: "Orders, quotations, delivery notes and the Service Desk follow the "
                + "vouchers: they open, add, edit or delete when any voucher above may."),
            Tab(TabReports, "Reports", [new(Open, "Allowed")],
                note: "Tick every report to also allow reports added in later updates."),
            Tab(TabOthers, "Others", [new(Open, "Open"), new(Change, "Change"), new(Delete, "Delete")]),
            Tab(TabAdvanced, "Advanced", [new(Allow, "Allowed")]),
        ];
    }

    /// <summary>
    /// The columns of a permission row that grant the same keys, so they are always ticked together.
    /// </summary>
    private static IReadOnlyList<string> LinkedOf(Line l) => l.Kind != Kind.Permission ? [] :
        [.. l.Permissions!.GroupBy(p => string.Join("|", p.Value.OrderBy(x => x)))
            .Where(g => g.Count() > 1).SelectMany(g => g.Select(p => p.Key))];

    /// <summary>Checks the ticked cells against the lines and fills in the cells they depend on.</summary>
    public static Dictionary<string, HashSet<string>> Normalise(
        IReadOnlyDictionary<string, List<string>> grants)
    {
        // This throws on duplicate line keys.
        var byKey = Lines.ToDictionary(l => l.Key, StringComparer.Ordinal);
        var normalised = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Grants are keyed by row key; each value is the list of ticked column keys.
        foreach (var (key, col) in grants)
        {
            // An unknown row fails the whole call before anything is returned.
            if (!byKey.TryGetValue(key, out var l))
                throw new ArgumentException($"Unknown line '{key}' in the user rights.");
            var columns = ColumnsOf(l);
            // Repeated column keys in the input collapse into this set.
            var taken = new HashSet<string>(StringComparer.Ordinal);
            // A null column list is treated as empty.
            foreach (var c in col ?? [])
            {
                // Example: "perm:users" with "open" throws, because that row has only Change.
                if (!columns.Contains(c))
                    throw new ArgumentException($"'{l.Name}' has no '{c}' column.");
                taken.Add(c);
            }

            switch (l.Kind)
            {
                // Example: {Delete} becomes {Delete, Edit, Open}, and {Add} becomes {Add, Open}.
                case Kind.Voucher or Kind.Master:
                    // Delete on with Edit off can never delete anything, so the two are kept paired.
                    if (taken.Contains(Delete)) taken.Add(Edit);
                    if (taken.Overlaps([Add, Edit, Delete])) taken.Add(Open);
                    break;
                case Kind.Permission:
                    // Columns that grant the same keys are ticked together.
                    var linked = LinkedOf(l);
                    // Example: salesmen {Edit} becomes {Add, Edit, Delete}, and the next step adds
                    // Open.
                    if (taken.Overlaps(linked)) taken.UnionWith(linked);
                    // Any other column needs the row's Open as well.
                    if (columns.Contains(Open) && taken.Overlaps([Add, Edit, Delete, Change]))
                        taken.Add(Open);
                    break;
            }
            // A row left with no columns is dropped, so an empty list acts the same as a missing
            // row.
            if (taken.Count > 0) normalised[key] = taken;
        }
        return normalised;
    }

    /// <summary>
    /// Persists the screen's grants on the role: the permission keys this screen manages, the
    /// facility rules for vouchers and masters, the allowed report keys and the security policies.
    /// Permission keys the screen does not manage are kept as they are.
    /// </summary>
    public static void Write(ApplicationRole role, IReadOnlyDictionary<string, List<string>> grants)
    {
        // Normalise runs first, so a bad grant throws before the role is changed.
        var g = Normalise(grants);
        // Holds reports whether row l has column c ticked after normalising.
        bool Holds(Line l, string c) => g.TryGetValue(l.Key, out var set) && set.Contains(c);

        // Keys the screen does not manage are carried over untouched, and the set compares
        // case-insensitively.
        var permissions = new HashSet<string>(role.RolePermissions.Select(p => p.PermissionKey)
            .Where(k => !ControlledPermissions.Contains(k)), StringComparer.OrdinalIgnoreCase);
        // The general voucher permissions follow any voucher row that holds the column.
        var voucherLines = Lines.Where(l => l.Kind == Kind.Voucher).ToList();
        // Example: with only Sales Add ticked, Vouchers.View and Vouchers.Create are granted, and
        // every other voucher row gets a View deny rule below.
        if (voucherLines.Any(l => Holds(l, Open))) permissions.Add("Vouchers.View");
        if (voucherLines.Any(l => Holds(l, Add))) permissions.Add("Vouchers.Create");
        if (voucherLines.Any(l => Holds(l, Edit))) permissions.Add("Vouchers.Alter");
        if (voucherLines.Any(l => Holds(l, Delete))) permissions.Add("Vouchers.Delete");

        // Rules are numbered in the order they are collected: voucher rows first, then masters, in
        // Lines order.
        var rules = new List<(SecurityAccessType Access, string Facility)>();
        foreach (var l in Lines.Where(l => l.Kind is Kind.Voucher or Kind.Master))
        {
            if (l.Kind == Kind.Master)
            {
                // A shared key such as Inventory.View is added when any row using it ticks the
                // column.
                if (Holds(l, Open)) permissions.Add(l.ViewPermission!);
                if (Holds(l, Add) || Holds(l, Edit) || Holds(l, Delete)) permissions.Add(l.ManagePermission!);
            }
            // Without Open, a single View rule is added and no Create, Update or Delete rule for
            // that facility.
            if (!Holds(l, Open))
            {
                rules.Add((SecurityAccessType.View, l.Facility!));
            }
            else
            {
                // With Open ticked, each unticked column adds its own deny rule.
                if (!Holds(l, Add)) rules.Add((SecurityAccessType.Create, l.Facility!));
                if (!Holds(l, Edit)) rules.Add((SecurityAccessType.Update, l.Facility!));
                if (!Holds(l, Delete)) rules.Add((SecurityAccessType.Delete, l.Facility!));
            }
        }
        // Each ticked column adds all of its keys, and the Open keys come in because Normalise has
        // already ticked Open.
        foreach (var l in Lines.Where(l => l.Kind == Kind.Permission))
        {
            foreach (var (col, keys) in l.Permissions!)
                if (Holds(l, col)) permissions.UnionWith(keys);
        }

        var reportLines = Lines.Where(l => l.Kind == Kind.Report).ToList();
        var allowedKeys = reportLines.Where(l => Holds(l, Open)).Select(l => l.ReportKey!).ToList();
        // Reports.View is granted only when at least one report is ticked.
        if (allowedKeys.Count > 0) permissions.Add("Reports.View");

        // This snapshot is taken before revoking, because the revoke and grant calls change
        // RolePermissions.
        var currentKeys = role.RolePermissions.Select(p => p.PermissionKey).ToList();
        // Revokes every current key not in the target set, compared case-insensitively.
        foreach (var k in currentKeys.Where(k => !permissions.Contains(k)))
            role.RevokePermission(k);
        // Missing keys are granted in ordinal order. The case-insensitive check keeps a key that
        // differs only by case from being granted again.
        foreach (var k in permissions
                     .Where(k => !currentKeys.Contains(k, StringComparer.OrdinalIgnoreCase))
                     .OrderBy(k => k, StringComparer.Ordinal))
            role.GrantPermission(k);

        // With every report ticked no key list is stored, so reports added later are allowed too.
        var reportTarget = allowedKeys.Count < reportLines.Count
            ? allowedKeys.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This snapshot is taken before the report keys are changed.
        var currentReports = role.AllowedReportKeys.Select(k => k.ReportKey).ToList();
        foreach (var k in currentReports.Where(k => !reportTarget.Contains(k)))
            role.RevokeReportKey(k);
        foreach (var k in reportTarget.Where(k => !currentReports.Contains(k, StringComparer.OrdinalIgnoreCase)))
            role.AllowReportKey(k);

        // Passes the collected rules as facility rules on this role, numbered 1, 2, 3 and so on in
        // collection order.
        role.SetSecurityRules(rules.Select((r, i) =>
            new RoleSecurityRule(role.Id, SecurityRuleType.Facility, r.Access, r.Facility, i + 1)));
        role.SetBaseRole(null);
        // Each policy comes from its row's Allow cell, and useRemoteAuth is passed back unchanged
        // from the role.
        role.SetSecurityPolicies(
            allowSaveReportViews: Holds(Lines.First(l => l.Policy == "AllowSaveReportViews"), Allow),
            allowDeleteReportViews: Holds(Lines.First(l => l.Policy == "AllowDeleteReportViews"), Allow),
            allowManageWhatsAppNumbers: Holds(Lines.First(l => l.Policy == "AllowManageWhatsAppNumbers"), Allow),
            setPrintVoucherBeforeSaving: Holds(Lines.First(l => l.Policy == "SetPrintVoucherBeforeSaving"), Allow),
            allowOverrideTaxDetails: Holds(Lines.First(l => l.Policy == "AllowOverrideTaxDetails"), Allow),
            // The stored policy excludes on-account amounts; the screen asks whether they are allowed.
            excludeOnAccountBillAllocations: !Holds(Lines.First(l => l.Policy == "ExcludeOnAccountBillAllocations"), Allow),
            allowCompanyConnect: Holds(Lines.First(l => l.Policy == "AllowCompanyConnect"), Allow),
            useRemoteAuth: role.UseRemoteAuth);
    }

    /// <summary>The ticked cells of the screen, per row key.</summary>
    public static Dictionary<string, List<string>> GrantsOf(IReadOnlyList<RightsTabDto> tabs) =>
        tabs.SelectMany(t => t.Rows)
            .Where(r => r.Cells.Any(c => c.Value))
            .ToDictionary(r => r.Key, r => r.Cells.Where(c => c.Value).Select(c => c.Key).ToList());

    /// <summary>
    /// Which optional fields are set depends on Kind. Vouchers set Facility. Masters set Facility
    /// and the view and manage keys. Permission rows set Permissions. Reports set ReportKey, and
    /// policies set Policy. Note is shown on the row.
    /// </summary>
    private sealed record Line(
        string Key,
        string Name,
        string Tab,
        string Group,
        Kind Kind,
        string? Facility = null,
        string? ViewPermission = null,
        string? ManagePermission = null,
        IReadOnlyDictionary<string, string[]>? Permissions = null,
        string? ReportKey = null,
        string? Policy = null,
        string? Note = null);

    /// <summary>
    /// Kind decides how ColumnsOf, Read, KeysOf, Normalise and Write treat a row.
    /// </summary>
    private enum Kind
    {
        /// <summary>
        /// A voucher row carries the shared general voucher keys plus its own facility rules.
        /// </summary>
        Voucher,
        /// <summary>
        /// A master row carries its own view and manage keys plus facility rules.
        /// </summary>
        Master,
        /// <summary>
        /// A permission row's columns and keys come entirely from its Permissions map.
        /// </summary>
        Permission,
        /// <summary>
        /// A report row has one Open cell that allows its ReportKey.
        /// </summary>
        Report,
        /// <summary>
        /// A policy row has one Allow cell that maps to a security policy flag.
        /// </summary>
        Policy,
    }
}
