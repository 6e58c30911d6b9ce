/*
 * Declares a MediatR request whose handler answers with a RecycleBinDto for one company.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using MediatR;

namespace BranoRel.Application.Features.RecycleBin.Queries;

/// <summary>
/// As a positional record, two queries with the same CompanyId compare equal.
/// </summary>
public record GetRecycleBinQuery(Guid CompanyId) : IRequest<RecycleBinDto>, ICompanyScopedRequest;
