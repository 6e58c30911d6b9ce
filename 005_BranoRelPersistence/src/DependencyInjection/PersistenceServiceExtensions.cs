/*
 * Registers the persistence layer in the service collection, with every service scoped: the
 * save-changes interceptors, the EF Core context, an interface alias for that context, the unit of
 * work, an open generic repository and voucher numbering. The context runs on SQL Server unless
 * Database:Provider names PostgreSQL. Its connection string and tuning values are read inside the
 * options callback. That callback runs when the context is first resolved, so a missing connection
 * string fails then, not at registration.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Persistence.Context;
using BranoRel.Persistence.Interceptors;
using BranoRel.Persistence.Repositories;
using BranoRel.Persistence.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BranoRel.Persistence.DependencyInjection;

public static class PersistenceServiceExtensions
{
    public static IServiceCollection AddPersistence(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The code writes local-kind DateTime values and non-UTC DateTimeOffset values, as SQL Server
        // takes them; Npgsql takes them too in its legacy timestamp mode (set before its first use).
        if (IsPostgreSql(configuration))
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        services.AddScoped<AuditSaveChangesInterceptor>();
        services.AddScoped<SyncOutboxInterceptor>();
        services.AddScoped<TrialVoucherDateInterceptor>();

        // The connection string is resolved from ConnectionStrings:DefaultConnection.
        services.AddDbContext<ApplicationDbContext>((sp, options) =>
        {
            var connectionString = configuration.GetConnectionString("DefaultConnection");

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "ConnectionStrings:DefaultConnection is not configured. In production set the ConnectionStrings__DefaultConnection environment variable (see deploy/aws/README-AWS-RDS.md).");
            }

            // Missing, non-numeric, zero or negative values fall back to the default; for example
            // "0" gives 5 retries and "abc" for the timeout gives 90 seconds.
            var retryCount = ReadPositiveInt(configuration, "Database:MaxRetryCount", 5);
            var retryDelaySeconds = ReadPositiveInt(configuration, "Database:MaxRetryDelaySeconds", 10);
            var commandTimeoutSeconds = ReadPositiveInt(configuration, "Database:CommandTimeoutSeconds", 90);

            // Database:Provider = PostgreSQL puts the ERP database on a PostgreSQL server (the schema is
            // made from the model there); SQL Server stays the default.
            if (IsPostgreSql(configuration))
            {
                options.UseNpgsql(connectionString, npgsql =>
                {
                    npgsql.EnableRetryOnFailure(maxRetryCount: retryCount, maxRetryDelay: TimeSpan.FromSeconds(retryDelaySeconds), errorCodesToAdd: null);
                    npgsql.CommandTimeout(commandTimeoutSeconds);
                    npgsql.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
                });
                // Returning here keeps the SQL Server setup below from also being applied to the
                // same options.
                return;
            }

            options.UseSqlServer(connectionString, sql =>
            {
                // A null errorNumbersToAdd leaves retries to the provider's built-in list of
                // transient errors.
                sql.EnableRetryOnFailure(maxRetryCount: retryCount, maxRetryDelay: TimeSpan.FromSeconds(retryDelaySeconds), errorNumbersToAdd: null);
                sql.CommandTimeout(commandTimeoutSeconds);
                // Split queries make collection includes load in separate SQL statements instead
                // of one large joined result.
                sql.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
            });
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // The interface resolves to the same scoped context instance, so consumers of either type
        // share one change tracker per scope.
        services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());

        services.AddScoped<IUnitOfWork, UnitOfWork>();
        // Open generic registration maps any IRepository<T> to Repository<T>.
        services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
        services.AddScoped<IVoucherNumberingService, VoucherNumberingService>();

        return services;
    }

    /// <summary>True when <c>Database:Provider</c> names PostgreSQL (any letter case).</summary>
    public static bool IsPostgreSql(IConfiguration configuration) =>
        string.Equals(configuration["Database:Provider"], "PostgreSQL", StringComparison.OrdinalIgnoreCase);

    private static int ReadPositiveInt(IConfiguration configuration, string key, int fallback)
    {
        // TryParse failure yields 0, which fails the positive check and returns the fallback.
        return int.TryParse(configuration[key], out var value) && value > 0 ? value : fallback;
    }
}
