/*
 * Builds a persistence container against a newly named PostgreSQL database, registering simple
 * current-user, clock and password-hasher services ahead of AddPersistence. xUnit calls
 * InitializeAsync before the fixture's tests and DisposeAsync after them. So the database is
 * created once, shared by those tests, and deleted before the container itself is disposed.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Persistence.Context;
using BranoRel.Persistence.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace BranoRel.Persistence.Tests;

/// <summary>
/// A fresh database of its own on the local PostgreSQL (ELRATRO_PG_CONNECTION), wired through
/// AddPersistence with Database:Provider = PostgreSQL, its schema made from the model; dropped on dispose.
/// </summary>
public sealed class PostgreSqlDatabase : IAsyncLifetime
{
    private const string DefaultConnection = "Host=127.0.0.1;Port=5432;Database=elratro;Username=elratro;Password=elratro";

    public ServiceProvider Services { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The environment variable's connection string, or the default when it is unset, supplies
        // host and credentials. Only the database name is replaced, using the first 12 characters
        // of a fresh GUID so that separate runs get separate databases.
        var connection = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("ELRATRO_PG_CONNECTION") ?? DefaultConnection)
        {
            Database = "elratro_test_" + Guid.NewGuid().ToString("N")[..12],
        };
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Database:Provider"] = "PostgreSQL",
            ["ConnectionStrings:DefaultConnection"] = connection.ConnectionString,
        }).Build();

        var services = new ServiceCollection();
        services.AddSingleton<ICurrentUserService, NoUser>();
        services.AddSingleton<IDateTimeProvider, Clock>();
        services.AddSingleton<IPasswordHasher, PlainHasher>();
        services.AddPersistence(configuration);
        Services = services.BuildServiceProvider();

        using var scope = Services.CreateScope();
        // EnsureCreatedAsync builds the schema straight from the model, without migrations.
        await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreatedAsync();
    }

    public async Task DisposeAsync()
    {
        // The scope is closed before Services is disposed, because its context belongs to that
        // provider.
        using (var scope = Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureDeletedAsync();
        await Services.DisposeAsync();
    }

    /// <summary>
    /// Reports no signed-in user but grants access to every company, so company checks in
    /// persistence code pass.
    /// </summary>
    private sealed class NoUser : ICurrentUserService
    {
        public Guid? UserId => null;
        public string? Email => null;
        public Guid? CompanyId => null;
        public IReadOnlyCollection<string> Permissions => [];
        public IReadOnlyCollection<Guid> AccessibleCompanyIds => [];
        public bool HasAllCompanyAccess => true;
        public string IpAddress => "127.0.0.1";
        public bool IsAuthenticated => false;
        public bool HasPermission(string permissionKey) => false;
        public bool HasAccessToCompany(Guid companyId) => true;
    }

    private sealed class Clock : IDateTimeProvider
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
        public DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    }

    private sealed class PlainHasher : IPasswordHasher
    {
        /// <summary>
        /// Stores the password behind a readable prefix, which is enough for the seed test to
        /// verify the default password through the same interface.
        /// </summary>
        public string Hash(string plainTextPassword) => "plain:" + plainTextPassword;
        public bool Verify(string plainTextPassword, string hash) => hash == "plain:" + plainTextPassword;
    }
}
