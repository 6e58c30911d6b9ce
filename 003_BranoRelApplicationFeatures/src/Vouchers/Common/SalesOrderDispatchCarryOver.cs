/*
 * Normalises a sales order's dispatch-from and transport fields into a DispatchTransportValues,
 * merges them with values supplied for an invoice, and copies the order's delivery details onto
 * the invoice. FromOrder reads the order alone. Merge cleans the supplied values by the same rules
 * and then fills each remaining null from FromOrder, so a blank string never hides an order value.
 * CopyDeliveryDetails writes straight onto the invoice entity instead of returning a value.
 */
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.Vouchers.Common;

/// <summary>Carries dispatch, transport and delivery fields from a sales order over to a downstream invoice.</summary>
public static class SalesOrderDispatchCarryOver
{
    /// <summary>
    /// Empty or whitespace-only text becomes null so the ?? fallbacks treat it as missing, and kept
    /// text is trimmed: "  KA01AB1234 " becomes "KA01AB1234".
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Loads the dispatch-from + transport fields off a sales-order row, falling back to
    /// <c>DeliveryVehicleNumber</c> when no vehicle number is set. Empty / whitespace columns collapse to <c>null</c>
    /// and a distance that is not positive is dropped.</summary>
    public static DispatchTransportValues FromOrder(Voucher order) => new(
        DispatchFromAddress: Blank(order.DispatchFromAddress),
        DispatchFromPincode: Blank(order.DispatchFromPincode),
        DispatchFromState: Blank(order.DispatchFromState),
        TransportMode: Blank(order.TransportMode),
        VehicleNumber: Blank(order.VehicleNumber) ?? Blank(order.DeliveryVehicleNumber),
        VehicleType: Blank(order.VehicleType),
        TransporterId: Blank(order.TransporterId),
        TransporterName: Blank(order.TransporterName),
        TransportDocNo: Blank(order.TransportDocNo),
        TransportDocDate: order.TransportDocDate,
        DistanceKm: order.DistanceKm is > 0 ? order.DistanceKm : null);

    /// <summary>Mixes a typed sales-invoice value with an optional sales-order row. The typed object merges field-by-field with the order: explicit request fields always win, blanks
    /// fall back to the order.</summary>
    public static DispatchTransportValues Merge(DispatchTransportValues typed, Voucher? order)
    {
        // Applies FromOrder's cleaning to the supplied values first, because otherwise a
        // whitespace string or a zero distance would be non-null and block the order's value
        // below. For example, a supplied DistanceKm of 0 becomes null here, so an order distance
        // of 120 is used instead.
        var merged = new DispatchTransportValues(
            DispatchFromAddress: Blank(typed.DispatchFromAddress),
            DispatchFromPincode: Blank(typed.DispatchFromPincode),
            DispatchFromState: Blank(typed.DispatchFromState),
            TransportMode: Blank(typed.TransportMode),
            VehicleNumber: Blank(typed.VehicleNumber),
            VehicleType: Blank(typed.VehicleType),
            TransporterId: Blank(typed.TransporterId),
            TransporterName: Blank(typed.TransporterName),
            TransportDocNo: Blank(typed.TransportDocNo),
            TransportDocDate: typed.TransportDocDate,
            DistanceKm: typed.DistanceKm is > 0 ? typed.DistanceKm : null);
        // With no order, the cleaned supplied values are the result.
        if (order is null) return merged;

        var fromOrder = FromOrder(order);
        // Each field takes the cleaned supplied value if it is non-null and the order's value
        // otherwise. The order's VehicleNumber may itself have come from its
        // DeliveryVehicleNumber.
        return new DispatchTransportValues(
            DispatchFromAddress: merged.DispatchFromAddress ?? fromOrder.DispatchFromAddress,
            DispatchFromPincode: merged.DispatchFromPincode ?? fromOrder.DispatchFromPincode,
            DispatchFromState: merged.DispatchFromState ?? fromOrder.DispatchFromState,
            TransportMode: merged.TransportMode ?? fromOrder.TransportMode,
            VehicleNumber: merged.VehicleNumber ?? fromOrder.VehicleNumber,
            VehicleType: merged.VehicleType ?? fromOrder.VehicleType,
            TransporterId: merged.TransporterId ?? fromOrder.TransporterId,
            TransporterName: merged.TransporterName ?? fromOrder.TransporterName,
            TransportDocNo: merged.TransportDocNo ?? fromOrder.TransportDocNo,
            TransportDocDate: merged.TransportDocDate ?? fromOrder.TransportDocDate,
            DistanceKm: merged.DistanceKm ?? fromOrder.DistanceKm);
    }

    /// <summary>
    /// Copies the order's courier, tracking, date, note and driver fields to the invoice, passing
    /// null as the first argument. It copies only when at least one of the eight fields is
    /// non-null. DispatchedDate and DeliveredDate are copied but not tested, so an order with only
    /// those set copies nothing. The tests are plain null checks, so empty strings count as
    /// present.
    /// </summary>
    public static void CopyDeliveryDetails(Voucher order, Voucher invoice)
    {
        var any = order.DeliveryVehicleNumber != null
                  || order.DriverName != null
                  || order.DriverPhoneNumber != null
                  || order.GpsTrackingId != null
                  || order.CourierName != null
                  || order.TrackingNumber != null
                  || order.ExpectedDeliveryDate != null
                  || order.DeliveryNotes != null;
        if (!any) return;

        invoice.SetDeliveryDetails(
            null,
            order.TrackingNumber,
            order.CourierName,
            order.ExpectedDeliveryDate,
            order.DispatchedDate,
            order.DeliveredDate,
            order.DeliveryNotes,
            deliveryVehicleNumber: order.DeliveryVehicleNumber,
            driverName: order.DriverName,
            driverPhoneNumber: order.DriverPhoneNumber,
            gpsTrackingId: order.GpsTrackingId);
    }
}
