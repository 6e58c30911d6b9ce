using MediatR;

namespace BranoRel.Application.Features.SupportAccess;

/// <summary>
/// Whether ElraTro support access is open, until when, and the last login
/// as that account.
/// </summary>
// Current state of the Support sign-in window.
public sealed record SupportAccessStatusDto(
    bool IsOpen,
    DateTimeOffset? OpenUntilUtc,   // null once access has lapsed or been closed
    string? SignInName,
    DateTimeOffset? LastSignInUtc,
    string? LastSignInIp);

