/*
 * Reports whether an account was found and, if so, its security question.
 */
namespace BranoRel.Application.Features.Auth.Dtos;

public record UserSecurityInfoDto(bool Found, string? FullName, bool HasSecurityQuestion, string? SecurityQuestion, string? Message = null);
