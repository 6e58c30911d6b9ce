using System.Security.Claims;
using BranoRel.Application.DependencyInjection;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Infrastructure.DependencyInjection;
using BranoRel.Infrastructure.Identity;
using BranoRel.Infrastructure.Options;
using BranoRel.Persistence.Context;
using BranoRel.Persistence.DependencyInjection;
using BranoRel.Persistence.Seed;
using BranoRel.Shared.Constants;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Npgsql;

namespace BranoRel.Application.Tests;

/// <summary>
/// The ERP server's services wired as the API host wires them (AddApplication, AddPersistence with
/// Database:Provider = PostgreSQL, AddInfrastructure), on a database of its own on the local
/// PostgreSQL (ELRATRO_PG_CONNECTION), made with EnsureCreated and seeded as the host does at start;
/// dropped at the end. Requests go through MediatR in a scope of their own, signed in as the server
/// sees a bearer token: an HttpContext carrying the token's claims.
/// </summary>
public sealed class ErpServer : IAsyncLifetime
{
    public const string Collection = "ERP server";
    private const string DefaultConnection = "Host=127.0.0.1;Port=5432;Database=elratro;Username=elratro;Password=elratro";
    private const string SigningKey = "elratro-application-tests-signing-key-0123456789abcdef";

    private ClaimsPrincipal? _owner;

    public ServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// The server's clock: the real time unless a test sets a day with <see cref="TestClock.At"/> (a trial
    /// licence takes vouchers dated the 1st or 2nd only, and some jobs date theirs today).
    /// </summary>
    public TestClock Clock { get; } = new();
    public IConfiguration Configuration { get; private set; } = null!;

    public static string OwnerEmail => DbInitializer.OwnerEmail;
    public static string OwnerPassword => DefaultCredentials.KnownDefaults[0];

    public async Task InitializeAsync()
    {
        var connection = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("ELRATRO_PG_CONNECTION") ?? DefaultConnection)
        {
            Database = "elratro_apptest_" + Guid.NewGuid().ToString("N")[..12],
        };
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Database:Provider"] = "PostgreSQL",
            ["ConnectionStrings:DefaultConnection"] = connection.ConnectionString,
            ["Jwt:Issuer"] = "ElraTro.Desktop",
            ["Jwt:Audience"] = "ElraTro.Desktop",
            ["Jwt:SigningKey"] = SigningKey,
            ["Jwt:AccessTokenExpirationMinutes"] = "15",
            ["Jwt:RefreshTokenExpirationDays"] = "30",
        }).Build();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(Configuration);
        services.AddApplication();
        services.AddPersistence(Configuration);
        services.AddInfrastructure(Configuration, addJwtAuthentication: false);
        services.AddSingleton<IDateTimeProvider>(Clock);
        // The desktop host's own licence guard, warmed as EmbeddedHostManager does: no licence exists here,
        // so requests run in trial mode, behind the check.
        var licenseGuard = new ElraTro.Desktop.Host.DesktopLicenseGuard();
        licenseGuard.Warm();
        services.AddSingleton<ILicenseGuard>(licenseGuard);
        Services = services.BuildServiceProvider();

        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        await db.Database.EnsureCreatedAsync();
        await DbInitializer.SeedAsync(db, scope.ServiceProvider.GetRequiredService<IPasswordHasher>());
    }

    public async Task DisposeAsync()
    {
        using (var scope = Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureDeletedAsync();
        await Services.DisposeAsync();
    }

    /// <summary>
    /// Sends the request through MediatR in a new scope, as one HTTP request of <paramref name="user"/>
    /// (none: an anonymous request), optionally with the X-Company-Id header the desktop client sends.
    /// </summary>
    public Task<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, ClaimsPrincipal? user = null, Guid? companyId = null) =>
        RunAsync(mediator => mediator.Send(request), user, companyId);

    /// <summary>Sends a request that returns nothing (a delete, say), as <see cref="SendAsync{TResponse}"/> does.</summary>
    public Task SendAsync(IRequest request, ClaimsPrincipal? user = null, Guid? companyId = null) =>
        RunAsync(async mediator => { await mediator.Send(request); return true; }, user, companyId);

    private async Task<TResponse> RunAsync<TResponse>(Func<IMediator, Task<TResponse>> send, ClaimsPrincipal? user, Guid? companyId)
    {
        using var scope = Services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Connection.RemoteIpAddress = System.Net.IPAddress.Loopback;
        if (user is not null) context.User = user;
        if (companyId is { } id) context.Request.Headers["X-Company-Id"] = id.ToString();

        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        accessor.HttpContext = context;
        try
        {
            return await send(scope.ServiceProvider.GetRequiredService<IMediator>());
        }
        finally
        {
            accessor.HttpContext = null;
        }
    }

    /// <summary>Runs <paramref name="work"/> on a context of its own, to look at what the requests stored.</summary>
    public async Task<T> QueryAsync<T>(Func<ApplicationDbContext, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    /// <summary>Signs in through LoginCommand; the user the server sees once it has checked the access token.</summary>
    public async Task<ClaimsPrincipal> SignInAsync(string identifier, string password)
    {
        var result = await SendAsync(new LoginCommand(identifier, password, "tests"));
        return await PrincipalAsync(result.AccessToken);
    }

    /// <summary>The built-in owner, signed in once with the first password.</summary>
    public async Task<ClaimsPrincipal> OwnerAsync() => _owner ??= await SignInAsync(OwnerEmail, OwnerPassword);

    /// <summary>The claims of a token issued by the server, validated as the JWT bearer handler does.</summary>
    public async Task<ClaimsPrincipal> PrincipalAsync(string accessToken)
    {
        var jwt = Configuration.GetSection(JwtOptions.SectionName).Get<JwtOptions>()!;
        var validation = await new JsonWebTokenHandler().ValidateTokenAsync(accessToken, new TokenValidationParameters
        {
            ValidIssuer = jwt.Issuer,
            ValidAudience = jwt.Audience,
            IssuerSigningKey = TokenService.SigningKey(jwt),
        });
        if (!validation.IsValid) throw validation.Exception;
        return new ClaimsPrincipal(validation.ClaimsIdentity);
    }

    /// <summary>Creates a company through CreateCompanyCommand as the owner, as the app does on first start.</summary>
    public async Task<CompanyDto> CreateCompanyAsync(string? name = null, bool gst = true)
    {
        var booksFrom = new DateOnly(2025, 4, 1);
        return await SendAsync(new CreateCompanyCommand(
            name ?? "Test Co " + Guid.NewGuid().ToString("N")[..8], booksFrom, booksFrom,
            IsGstEnabled: gst, IsTdsEnabled: false, IsTcsEnabled: false, IsPayrollEnabled: false,
            IsCostCentresEnabled: false, IsBatchTrackingEnabled: false, IsMultiCurrencyEnabled: false),
            await OwnerAsync());
    }
}

/// <summary>The real clock, or the real time of day on a day a test sets, until the returned scope ends.</summary>
public sealed class TestClock : IDateTimeProvider
{
    private DateOnly? _day;

    public DateTimeOffset UtcNow => _day is { } day
        ? new DateTimeOffset(day.ToDateTime(TimeOnly.FromDateTime(DateTime.UtcNow)), TimeSpan.Zero)
        : DateTimeOffset.UtcNow;

    public DateOnly Today => _day ?? DateOnly.FromDateTime(DateTime.Today);

    public IDisposable At(DateOnly day)
    {
        _day = day;
        return new Reset(this);
    }

    private sealed class Reset(TestClock clock) : IDisposable
    {
        public void Dispose() => clock._day = null;
    }
}

[CollectionDefinition(ErpServer.Collection)]
public sealed class ErpServerCollection : ICollectionFixture<ErpServer>;
