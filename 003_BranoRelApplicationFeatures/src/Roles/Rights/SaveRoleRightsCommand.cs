using System;
using System.Collections.Generic;
using MediatR;

namespace BranoRel.Application.Features.Roles.Rights;

/// <param name="Grants">permissions.path (lowercased) → action_bits list ("read","write","create","delete","export","approve").</param>
public sealed record SaveRoleRightsCommand(
    Guid? RoleId, string Name, string? Description,
    int? MaxBackdatedVoucherDays,
    DateOnly? BackdatedVoucherCutoffDate,
    IReadOnlyDictionary<string, List<string>> Grants) : IRequest<RoleRightsDto>;
