using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Persistence.Context;
using BranoRel.Persistence.Interceptors;
using BranoRel.Persistence.Seed;
using Microsoft.EntityFrameworkCore;

namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>
/// Opens the ERP database, using the connection string the desktop app persisted.
/// The Sync Center works against the same database ERP does.
/// </summary>
public sealed class ErpDatabase
{
    /// <summary>Used only when no connection string has ever been saved (very first launch).</summary>
    public const string DefaultConnectionString = "Server=localhost\\SQLEXPRESS;Database=ElraTro;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=True;";

    public string ConnectionString { get; }

    public ErpDatabase(string connectionString) => ConnectionString = connectionString;

    static ErpDatabase()
    {
        // Sync Center writes local-kind DateTime values and non-UTC DateTimeOffset values, as SQL Server
        // takes them; Npgsql takes them too in its legacy timestamp mode (set before its first use), as the
        // server's AddPersistence does.
        if (IsPostgreSql)
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    /// <summary>
    /// The server's Database:Provider setting (as the environment variable Database__Provider):
    /// PostgreSQL puts the ERP database on PostgreSQL, with the server's
    /// ConnectionStrings:DefaultConnection; SQL Server stays the default.
    /// </summary>
    public static bool IsPostgreSql =>
        string.Equals(Environment.GetEnvironmentVariable("Database__Provider"), "PostgreSQL", StringComparison.OrdinalIgnoreCase);

    /// <summary>The shared ERP connection string, or <c>null</c> if ERP has never been pointed at a database.</summary>
    public static string? ReadElraTroionString()
    {
        try
        {
            // A blank or whitespace-only setting counts as never saved, so callers fall back the
            // same way as when the key is absent.
            var value = IsPostgreSql
                ? Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection")
                : new LocalSettingsStore().Get<string?>("ConnectionString", null);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            // Any failure reading the settings store is treated as "no saved connection string"
            // rather than stopping startup.
            return null;
        }
    }

    /// <summary>Whether ERP keeps its books in a local database (Single / Branch) or not (<c>OnlineVps</c>, <c>Client</c>).</summary>
    public static string? ReadErpRunMode()
    {
        try
        {
            return new LocalSettingsStore().Get<string?>("RunMode", null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null or unknown run mode counts as having local books; only OnlineVps and Client, in any
    /// letter case, return false.
    /// </summary>
    public static bool HasLocalBooks(string? runMode) =>
        !string.Equals(runMode, "OnlineVps", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(runMode, "Client", StringComparison.OrdinalIgnoreCase);

    public ApplicationDbContext Open()
    {
        var options = IsPostgreSql
            ? new DbContextOptionsBuilder<ApplicationDbContext>()
                .UseNpgsql(ConnectionString, npgsql =>
                {
                    npgsql.CommandTimeout(120);
                    npgsql.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
                })
                .Options
            : new DbContextOptionsBuilder<ApplicationDbContext>()
            .UseSqlServer(ConnectionString, sql =>
            {
                // Two minutes per command; the context from OpenWithoutOutbox allows five.
                sql.CommandTimeout(120);
                // Split queries issue one SQL command per included collection instead of one
                // joined result set.
                sql.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
            })
            .Options;
        // Attaches the sync outbox interceptor so the Sync Center's own edits produce outbox rows.
        return new ApplicationDbContext(options, new AuditSaveChangesInterceptor(SystemUser.Instance, SystemClock.Instance), null, new SyncOutboxInterceptor(), null);
    }

    /// <summary>
    /// Keeps the ERP database's schema up to date: heals the schema, applies pending migrations,
    /// heals again and then runs the branch restore detection.
    /// </summary>
    public async Task EnsureMigratedAsync(CancellationToken ct)
    {
        await using var db = Open();

        // On PostgreSQL the schema is made from the model (the migrations and the healer are SQL
        // Server's).
        if (IsPostgreSql)
        {
            await db.Database.EnsureCreatedAsync(ct);
            await BranchRestoreDetector.DetectAsync(db, ct);
            return;
        }

        // Read before the first heal so the list reflects the schema as found, not as healed.
        var pending = await db.Database.GetPendingMigrationsAsync(ct);

        // 1) HEAL FIRST — before any migration runs.
        await DbSchemaHealer.HealSchemaAsync(db, forceRerun: false);

        // 2) MIGRATE — only when migrations are pending.
        if (pending.Any())
            await db.Database.MigrateAsync(ct);

        // 3) HEAL AGAIN — after the migrate.
        await DbSchemaHealer.HealSchemaAsync(db, forceRerun: true);

        // 4) DETECT whether the health bell should offer a branch restore.
        await BranchRestoreDetector.DetectAsync(db, ct);
    }

    /// <summary>
    /// A context like <see cref="Open"/> except it does NOT attach the sync outbox interceptor
    /// and allows longer-running commands.
    /// </summary>
    public ApplicationDbContext OpenWithoutOutbox()
    {
        var options = IsPostgreSql
            ? new DbContextOptionsBuilder<ApplicationDbContext>()
                .UseNpgsql(ConnectionString, npgsql =>
                {
                    npgsql.CommandTimeout(300);
                    npgsql.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
                })
                .Options
            : new DbContextOptionsBuilder<ApplicationDbContext>()
            .UseSqlServer(ConnectionString, sql =>
            {
                sql.CommandTimeout(300);
                sql.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
            })
            .Options;
        // Edits made through this context are still audited but produce no outbox rows.
        return new ApplicationDbContext(options, new AuditSaveChangesInterceptor(SystemUser.Instance, SystemClock.Instance), null, null, null);
    }

    public async Task<List<(Guid Id, string Name)>> GetCompaniesAsync(CancellationToken ct)
    {
        await using var db = Open();
        // No tracking is needed because the rows are only read and projected to id and name.
        var companies = await db.Companies.AsNoTracking().OrderBy(c => c.Name)
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(ct);
        return companies.Select(c => (c.Id, c.Name)).ToList();
    }

    /// <summary>
    /// Identity stamped on audit rows for the Sync Center: no user id, not authenticated, no
    /// permissions, yet access to every company.
    /// </summary>
    private sealed class SystemUser : ICurrentUserService
    {
        public static readonly SystemUser Instance = new();

        public Guid? UserId => null;

        public string? Email => "sync-center@elratro";

        public Guid? CompanyId => null;

        public IReadOnlyCollection<string> Permissions => [];

        public IReadOnlyCollection<Guid> AccessibleCompanyIds => [];

        public bool HasAllCompanyAccess => true;

        public string? IpAddress => null;

        public bool IsAuthenticated => false;

        public bool HasPermission(string permissionKey) => false;

        public bool HasAccessToCompany(Guid companyId) => true;
    }

    private sealed class SystemClock : IDateTimeProvider
    {
        public static readonly SystemClock Instance = new();

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

        /// <summary>
        /// Today uses local time while UtcNow is UTC, so near midnight the two can fall on
        /// different dates.
        /// </summary>
        public DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
    }
}
