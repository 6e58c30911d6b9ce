using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.AddOns.Targets.Queries;

/// <summary>
/// Handler for <see cref="GetMonthlyTargetSetupQuery"/>.
/// </summary>
public partial class GetMonthlyTargetSetupQueryHandler
    : IRequestHandler<GetMonthlyTargetSetupQuery, MonthlyTargetSetupDto> {
}
