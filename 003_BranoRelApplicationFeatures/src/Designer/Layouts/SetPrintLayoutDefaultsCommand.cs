using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Printing;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Layouts;

// ============================================================
//  Defaults and activation
// ============================================================

public record SetPrintLayoutDefaultsCommand(
    Guid CompanyId,
    Guid LayoutId,
    IReadOnlyList<string> DefaultFor)
    : ICompanyScopedRequest, IRequest<PrintLayoutSummaryDto>;
