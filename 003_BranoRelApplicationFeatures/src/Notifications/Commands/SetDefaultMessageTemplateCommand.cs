using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Commands;

// Sets or clears the default flag of a MessageTemplate. When setting a new default,
// the other templates of the same voucher category and channel are demoted.
public record SetDefaultMessageTemplateCommand(
    Guid CompanyId,
    Guid TemplateId,
    bool IsDefault
) : IRequest, ICompanyScopedRequest;
