using MediatR;

namespace BranoRel.Application.Features.Roles.Rights;

/// <summary>The full access-rights matrix of one role.</summary>
public sealed record GetRoleRightsQuery(Guid RoleId) : IRequest<RoleRightsDto>;

/// <summary>A copyable role template, selected by its key.</summary>
public sealed record GetRoleRightsTemplateQuery(string From) : IRequest<RoleRightsDto>;
