/*
 * Declares a parameterless MediatR request that answers with system version information.
 */
using BranoRel.Application.Features.SystemUpdates.Dtos;
using MediatR;

namespace BranoRel.Application.Features.SystemUpdates.Queries;

public record GetSystemVersionInfoQuery : IRequest<SystemVersionInfoDto>;
