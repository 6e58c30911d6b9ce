/*
 * Applies a delivery-tracking update to one company's voucher and may add a dealer alert before
 * saving. The handler loads the voucher with its type, checks branch ownership, and rejects
 * vouchers outside the three sales categories and cancelled ones. It then turns optional vehicle
 * and driver ids into text snapshots that replace the matching free-text fields. The old status
 * and logistics values are captured before SetDeliveryDetails runs, then compared with the new
 * ones to decide on an alert. One SaveChangesAsync at the end persists the update whether or not
 * an alert was added.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Dispatch;
using BranoRel.Application.Features.Notifications.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Updates the dispatch / delivery tracking of a sale (or sale-order) voucher - the tracking number,
/// courier, the Pending → In Transit → Delivered status and the dates. Only voucher types with the
/// Sales category support this.
/// </summary>
public record UpdateVoucherDeliveryCommand(
    Guid CompanyId,
    Guid VoucherId,
    DeliveryStatus? DeliveryStatus,
    string? TrackingNumber,
    string? CourierName,
    DateOnly? ExpectedDeliveryDate,
    DateOnly? DispatchedDate,
    DateOnly? DeliveredDate,
    string? DeliveryNotes,
    string? DeliveryVehicleNumber = null,
    string? DriverName = null,
    string? DriverPhoneNumber = null,
    string? GpsTrackingId = null,
    Guid? VehicleId = null,
    Guid? DriverId = null) : IRequest, ICompanyScopedRequest;

/// <summary>
/// Only CompanyId and VoucherId are required. Every other field may be null, because
/// FluentValidation's MaximumLength passes null values, and the caps apply only when text is sent.
/// </summary>
public class UpdateVoucherDeliveryCommandValidator : AbstractValidator<UpdateVoucherDeliveryCommand>
{
    public UpdateVoucherDeliveryCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
        RuleFor(x => x.TrackingNumber).MaximumLength(100);
        RuleFor(x => x.CourierName).MaximumLength(100);
        RuleFor(x => x.DeliveryNotes).MaximumLength(500);
        RuleFor(x => x.DeliveryVehicleNumber).MaximumLength(20);
        RuleFor(x => x.DriverName).MaximumLength(100);
        RuleFor(x => x.DriverPhoneNumber).MaximumLength(20);
        RuleFor(x => x.GpsTrackingId).MaximumLength(200);
    }
}

public class UpdateVoucherDeliveryCommandHandler : IRequestHandler<UpdateVoucherDeliveryCommand>
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Optional, so it can be null when handed to the branch-ownership check.
    /// </summary>
    private readonly ICurrentUserService? _currentUser;
    private readonly ILogger<UpdateVoucherDeliveryCommandHandler> _logger;

    public UpdateVoucherDeliveryCommandHandler(
        IApplicationDbContext db, ILogger<UpdateVoucherDeliveryCommandHandler> logger,
        ICurrentUserService? currentUser = null)
    {
        _db = db;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(UpdateVoucherDeliveryCommand request, CancellationToken cancellationToken)
    {
        // Filtering on both id and company means a voucher from another company gives the same
        // NotFound as a missing one. VoucherType is included because the category check below
        // reads it.
        var voucher = await _db.Vouchers
            .Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId,
                cancellationToken)
            ?? throw new NotFoundException(nameof(Voucher), request.VoucherId);
        // Runs before the category and status checks, so an ownership failure is reported ahead of
        // them.
        await BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, voucher, "change", cancellationToken);

        // Delivery tracking has meaning only for outbound (sales) documents.
        if (voucher.VoucherType?.Category is not
            (VoucherCategory.Sales or VoucherCategory.SalesOrder or VoucherCategory.PosInvoice))
        {
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["VoucherId"] = ["Delivery tracking only applies to Sales, Sales Order, and POS Invoice vouchers."]
            });
        }

        // Only Cancelled is blocked; every other voucher status can still have its delivery
        // changed.
        if (voucher.Status is VoucherStatus.Cancelled)
            throw new ConflictException($"{voucher.VoucherNumber} is {voucher.Status.ToString().ToLowerInvariant()} - its delivery cannot be updated.");

        // Resolve the optional layer-2 references into their captured human-readable snapshot (so a
        // renamed fleet / driver never rewrites history). An explicit free-text value is kept when the
        // id is omitted.
        string? vehicleNumber = request.DeliveryVehicleNumber;
        string? driverName = request.DriverName;
        string? driverPhone = request.DriverPhoneNumber;
        string? gpsLink = request.GpsTrackingId;
        // A supplied VehicleId overrides DeliveryVehicleNumber. The lookup is scoped to the
        // company, so another company's vehicle gives NotFound.
        if (request.VehicleId is { } vehicleId)
        {
            var vehicle = await _db.Vehicles.AsNoTracking()
                .FirstOrDefaultAsync(v => v.Id == vehicleId && v.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new NotFoundException(nameof(Vehicle), vehicleId);
            // GPS outcomes: if BuildUrl returns a URL, it is used. If it returns null on a
            // GPS-enabled unit, the link becomes null and the request's link is dropped. A unit
            // without GPS keeps the request's link.
            vehicleNumber = vehicle.RegistrationNumber;
            // GPS link auto-captured from the fleet unit; a unit without GPS keeps the link sent with
            // the request.
            gpsLink = VehicleTracking.BuildUrl(vehicle) ?? (vehicle.GpsEnabled ? null : request.GpsTrackingId);
        }
        // A driver overrides both name and phone, even when the stored phone is null.
        if (request.DriverId is { } driverId)
        {
            var driver = await _db.Drivers.AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == driverId && d.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new NotFoundException(nameof(Driver), driverId);
            driverName = driver.Name;
            driverPhone = driver.PhoneNumber;
        }

        // The snapshot is taken before SetDeliveryDetails mutates the voucher in place. Tracking
        // number, courier and notes are not in the tuple, so changing only those never triggers an
        // alert.
        var oldDelivery = voucher.DeliveryStatus;
        var oldLogistics = (voucher.DeliveryVehicleNumber, voucher.DriverName, voucher.DriverPhoneNumber,
            voucher.GpsTrackingId, voucher.ExpectedDeliveryDate);

        voucher.SetDeliveryDetails(
            request.DeliveryStatus, request.TrackingNumber, request.CourierName,
            request.ExpectedDeliveryDate, request.DispatchedDate, request.DeliveredDate,
            request.DeliveryNotes, vehicleNumber, driverName, driverPhone, gpsLink);

        // A null status in the request counts as unchanged. Example: Pending to In Transit plus a
        // new driver gives statusChanged true, so no details alert is sent.
        var statusChanged = request.DeliveryStatus.HasValue && request.DeliveryStatus != oldDelivery;
        // Tuple inequality compares element by element, so any one differing field counts as a
        // logistics change.
        var logisticsChanged = oldLogistics !=
            (voucher.DeliveryVehicleNumber, voucher.DriverName, voucher.DriverPhoneNumber,
             voucher.GpsTrackingId, voucher.ExpectedDeliveryDate);
        // When the lifecycle status also changed this save, the details alert is deliberately
        // suppressed so the dealer isn't sent two inbox rows for one save.
        if (logisticsChanged && !statusChanged && voucher.PartyLedgerId is { } dealerLedgerId && voucher.DeliveryStatus is not null)
        {
            try
            {
                // Built from the voucher's post-update values, so it reflects the resolved vehicle
                // and driver snapshots.
                var summary = OrderNotifications.DispatchSummary(
                    voucher.DeliveryVehicleNumber, voucher.DriverName, voucher.DriverPhoneNumber,
                    voucher.ExpectedDeliveryDate);
                // The last argument flags whether a non-blank GPS link is now stored.
                var (title, body) = OrderNotifications.DeliveryDetailsUpdatedForDealer(
                    voucher.VoucherNumber, summary, !string.IsNullOrWhiteSpace(voucher.GpsTrackingId));
                await OrderNotifications.AddDealerAlertAsync(
                    _db, request.CompanyId, dealerLedgerId, voucher.Id, title, body, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Notification must never block the dispatch-details save.
                _logger.LogWarning(ex,
                    "Delivery-details alert could not be prepared for voucher {VoucherId} (delivery still saved)",
                    voucher.Id);
            }
        }

        // Reached whether the alert succeeded, failed or was skipped; only cancellation escapes
        // the catch and stops the save.
        await _db.SaveChangesAsync(cancellationToken);
    }
}
