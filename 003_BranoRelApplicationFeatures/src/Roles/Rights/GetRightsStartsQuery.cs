using MediatR;

namespace BranoRel.Application.Features.Roles.Rights;

/// <summary>
/// The available starting points for a role's rights, each flagged <c>IsReadyMade</c>.
/// </summary>
public sealed record GetRightsStartsQuery : IRequest<IReadOnlyList<RightsStartDto>>;
