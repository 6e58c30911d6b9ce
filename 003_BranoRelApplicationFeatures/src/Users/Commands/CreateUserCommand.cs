using BranoRel.Application.Features.Users.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Users.Commands;

/// <summary>
/// CompanyIds may be empty only for an unrestricted actor; EnsureHasCompany refuses it otherwise.
/// RoleIds carry no company, so each company's role is not set here.
/// </summary>
public record CreateUserCommand(
    string FullName,
    string Email,
    string Password,
    List<Guid> RoleIds,
    List<Guid> CompanyIds,
    // Optional — login is always by Email; phone is just contact info.
    string? PhoneNumber = null,
    // Security question asked when a user changes their own password.
    string? SecurityQuestion = null,
    // The answer to the security question.
    string? SecurityAnswer = null)
    : IRequest<UserDto>;
