using MediatR;

namespace BranoRel.Application.Features.SupportAccess;

/// <summary>
/// What the one response that ever carries the key holds.
/// </summary>
// What gets shown to the operator after a successful open, including the one-time password.
public sealed record SupportAccessGrantDto(
    string SignInName,
    string OneTimePassword,    // plaintext, returned once
    DateTimeOffset OpenUntilUtc);

