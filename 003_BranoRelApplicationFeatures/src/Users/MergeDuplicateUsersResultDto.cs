/*
 * Result counts and detail lines for merging duplicate users.
 */
namespace BranoRel.Application.Features.Users;

public record MergeDuplicateUsersResultDto(
    int GroupsMerged,
    int UsersDeactivated,
    IReadOnlyList<string> Details);
