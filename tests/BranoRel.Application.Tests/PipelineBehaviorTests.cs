/*
 * Tests the MediatR pipeline behaviours with no database behind them. Services builds a container
 * with AddApplication, a NoDatabase context that throws on any use, a user, a clock and, when one
 * is given, a licence guard. A test that gets the expected exception therefore shows that the
 * request was stopped before any handler code reached the context.
 */
using System.Reflection;
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.DependencyInjection;
using BranoRel.Application.Features.Contacts.Commands;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace BranoRel.Application.Tests;

public class PipelineBehaviorTests
{
    [Fact]
    public async Task Invalid_command_is_refused_by_the_validation_behaviour()
    {
        // The using disposes the provider, and with it the singletons it created, when the test
        // ends.
        using var provider = Services().BuildServiceProvider();
        var mediator = provider.GetRequiredService<IMediator>();

        // The empty name and the malformed email each produce their own error, keyed by property
        // name.
        var ex = await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => mediator.Send(
            new UpdateContactCommand(Guid.NewGuid(), Guid.NewGuid(), "", null, "not-an-email", null, null, false)));

        Assert.Contains(ex.Errors, e => e.PropertyName == nameof(UpdateContactCommand.Name));
        Assert.Contains(ex.Errors, e => e.PropertyName == nameof(UpdateContactCommand.Email));
    }

    [Fact]
    public async Task Locked_licence_refuses_every_request()
    {
        // The name is empty here as well, which would fail validation, yet the licence exception
        // is what comes back, so the licence check runs before validation.
        using var provider = Services(new LockedLicence()).BuildServiceProvider();
        var mediator = provider.GetRequiredService<IMediator>();

        var ex = await Assert.ThrowsAsync<LicenseRequiredException>(() => mediator.Send(
            new UpdateContactCommand(Guid.NewGuid(), Guid.NewGuid(), "", null, null, null, null, false)));

        // The code set on LockedLicence is carried through on the exception.
        Assert.Equal("L-EXP", ex.LicenseCode);
    }

    [Fact]
    public async Task Signed_in_user_cannot_act_on_a_company_it_cannot_reach()
    {
        // The user is signed in with access to one new Guid only. The command's Guids are also
        // new, so none of them matches.
        using var provider = Services(user: new User(authenticated: true, Guid.NewGuid())).BuildServiceProvider();
        var mediator = provider.GetRequiredService<IMediator>();

        await Assert.ThrowsAsync<ForbiddenException>(() => mediator.Send(
            new UpdateContactCommand(Guid.NewGuid(), Guid.NewGuid(), "Ravi", null, null, null, null, false)));
    }

    /// <summary>
    /// Registers a licence guard only when one is passed. When no user is passed, the default user
    /// is not signed in.
    /// </summary>
    private static IServiceCollection Services(ILicenseGuard? licence = null, ICurrentUserService? user = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddApplication();
        services.AddSingleton(NoDatabase.Create());
        services.AddSingleton(user ?? new User(authenticated: false));
        services.AddSingleton<IDateTimeProvider, Clock>();
        if (licence is not null) services.AddSingleton(licence);
        return services;
    }

    /// <summary>An IApplicationDbContext that fails on any use: these requests never reach the database.</summary>
    public class NoDatabase : DispatchProxy
    {
        /// <summary>
        /// DispatchProxy.Create returns an object that implements the interface and sends every
        /// member call to Invoke below.
        /// </summary>
        public static IApplicationDbContext Create() => Create<IApplicationDbContext, NoDatabase>();

        /// <summary>
        /// The exception names the member that was used, so a failing test shows what touched the
        /// database.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => throw new InvalidOperationException($"The database was used: {targetMethod?.Name}");
    }

    /// <summary>
    /// A signed-in user gets Guid.Empty as its id and a signed-out user gets null. It holds no
    /// permissions, and company access is limited to the Guids given.
    /// </summary>
    private sealed class User(bool authenticated, params Guid[] companies) : ICurrentUserService
    {
        public Guid? UserId => authenticated ? Guid.Empty : null;
        public string? Email => null;
        public Guid? CompanyId => null;
        public IReadOnlyCollection<string> Permissions => [];
        public IReadOnlyCollection<Guid> AccessibleCompanyIds => companies;
        public bool HasAllCompanyAccess => false;
        public string IpAddress => "127.0.0.1";
        public bool IsAuthenticated => authenticated;
        public bool HasPermission(string permissionKey) => false;
        public bool HasAccessToCompany(Guid companyId) => companies.Contains(companyId);
    }

    /// <summary>
    /// Reports the real current time and date.
    /// </summary>
    private sealed class Clock : IDateTimeProvider
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
        public DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    }

    /// <summary>
    /// Always reports the Locked level with a fixed code and message.
    /// </summary>
    private sealed class LockedLicence : ILicenseGuard
    {
        public LicenseLevel Level => LicenseLevel.Locked;
        public string Code => "L-EXP";
        public string Message => "The licence has expired.";
    }
}
