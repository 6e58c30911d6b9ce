/*
 * Declares a MediatR request with no parameters whose response is a read-only list of group
 * company summaries.
 */
using System.Linq.Expressions;
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities.Groups;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// The record has no properties, so the request carries no input of its own.
/// </summary>
public record GetGroupCompaniesQuery : IRequest<IReadOnlyList<GroupCompanySummaryDto>>;
