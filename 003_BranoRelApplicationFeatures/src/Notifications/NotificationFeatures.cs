using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using BranoRel.Domain.Entities.Notifications;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications;

public record StaffNotificationDto(
    Guid Id,
    string Title,
    string Message,
    DateTimeOffset CreatedAtUtc,
    bool IsRead,
    Guid? VoucherId);

public record StaffNotificationsDto(
    IReadOnlyList<StaffNotificationDto> Notifications,
    int UnreadCount);

public record GetStaffNotificationsQuery(Guid CompanyId) : IRequest<StaffNotificationsDto>, ICompanyScopedRequest;

public class GetStaffNotificationsQueryHandler : IRequestHandler<GetStaffNotificationsQuery, StaffNotificationsDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetStaffNotificationsQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<StaffNotificationsDto> Handle(GetStaffNotificationsQuery request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");

        var query = _db.StaffNotifications
            .AsNoTracking()
            .Where(n => n.CompanyId == request.CompanyId && n.RecipientUserId == userId);

        var unread = await query.CountAsync(n => n.ReadAtUtc == null, cancellationToken);
        var items = await query
            .OrderByDescending(n => n.CreatedAtUtc)
            .Take(50)
            .Select(n => new StaffNotificationDto(n.Id, n.Title, n.Message, n.CreatedAtUtc, n.ReadAtUtc != null, n.VoucherId))
            .ToListAsync(cancellationToken);

        return new StaffNotificationsDto(items, unread);
    }
}

public record MarkStaffNotificationReadCommand(Guid CompanyId, Guid NotificationId)
    : IRequest, ICompanyScopedRequest;

public class MarkStaffNotificationReadCommandValidator : AbstractValidator<MarkStaffNotificationReadCommand>
{
    public MarkStaffNotificationReadCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.NotificationId).NotEmpty();
    }
}

public class MarkStaffNotificationReadCommandHandler : IRequestHandler<MarkStaffNotificationReadCommand>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public MarkStaffNotificationReadCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task Handle(MarkStaffNotificationReadCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");
        var note = await _db.StaffNotifications
            .FirstOrDefaultAsync(
                n => n.Id == request.NotificationId && n.CompanyId == request.CompanyId && n.RecipientUserId == userId,
                cancellationToken)
            ?? throw new NotFoundException(nameof(StaffNotification), request.NotificationId);

        note.MarkRead();
        await _db.SaveChangesAsync(cancellationToken);
    }
}

public record MarkAllStaffNotificationsReadCommand(Guid CompanyId) : IRequest, ICompanyScopedRequest;

public class MarkAllStaffNotificationsReadCommandHandler : IRequestHandler<MarkAllStaffNotificationsReadCommand>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public MarkAllStaffNotificationsReadCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task Handle(MarkAllStaffNotificationsReadCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");
        var items = await _db.StaffNotifications
            .Where(n => n.CompanyId == request.CompanyId && n.RecipientUserId == userId && n.ReadAtUtc == null)
            .ToListAsync(cancellationToken);
        if (items.Count == 0) return;

        foreach (var note in items)
            note.MarkRead();

        await _db.SaveChangesAsync(cancellationToken);
    }
}
