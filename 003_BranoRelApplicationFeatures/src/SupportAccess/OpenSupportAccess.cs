using MediatR;

namespace BranoRel.Application.Features.SupportAccess;

// What gets shown to the operator after a successful open, including the one-time password.
public sealed record SupportAccessGrantDto(
    string SignInName,
    string OneTimePassword,
    DateTimeOffset OpenUntilUtc);

/// <summary>
/// Hours sets how long the window stays open; no range is enforced on this record.
/// </summary>
public sealed record OpenSupportAccessCommand(int Hours) : IRequest<SupportAccessGrantDto>;
