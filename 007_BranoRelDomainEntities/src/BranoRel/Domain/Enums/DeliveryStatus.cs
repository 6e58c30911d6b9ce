namespace BranoRel.Domain.Enums;

/// <summary>
/// Lifecycle status of a delivery challan.
/// </summary>
public enum DeliveryStatus
{
    /// <summary>Just created — no goods have left yet.</summary>
    Pending       = 1,
    /// <summary>Picklist or pack has started.</summary>
    Processing    = 2,
    /// <summary>Handed to courier.</summary>
    Dispatched    = 3,
    /// <summary>On its way to the customer.</summary>
    OutForDelivery = 4,
    /// <summary>Customer received (POD).</summary>
    Delivered     = 5,
    /// <summary>Cancelled.</summary>
    Cancelled     = 6,
}
