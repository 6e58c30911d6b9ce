/*
 * Owner sign-in outcome: success flag, message, and optional user id and name.
 */
namespace BranoRel.Application.Features.Auth;

public sealed record OwnerSignInResult(bool Ok, string Message, Guid? UserId = null, string? FullName = null);
