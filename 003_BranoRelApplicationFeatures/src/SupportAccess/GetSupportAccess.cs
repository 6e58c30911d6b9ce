using MediatR;

namespace BranoRel.Application.Features.SupportAccess;

// Current state of the Support sign-in window.
public sealed record SupportAccessStatusDto(
    bool IsOpen,
    DateTimeOffset? OpenUntilUtc,
    string? SignInName,
    DateTimeOffset? LastSignInUtc,
    string? LastSignInIp);

/// <summary>
/// Carries no parameters; returns the current support window state.
/// </summary>
public sealed record GetSupportAccessQuery : IRequest<SupportAccessStatusDto>;
