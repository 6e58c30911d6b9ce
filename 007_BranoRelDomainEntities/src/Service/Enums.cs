/*
 * Kinds, statuses, repairers and resolutions for service jobs. Kinds, statuses and repairers start
 * at 1, while ServiceResolution has None = 0, so an unset resolution reads as None.
 */
namespace BranoRel.Domain.Entities.Service;

public enum ServiceJobKind { Warranty = 1, Repair = 2 }

public enum ServiceJobStatus
{
    Received = 1,
    InRepair = 2,
    SentOut = 3,
    WaitingForParts = 4,
    Ready = 5,
    Delivered = 6,
    Cancelled = 7,
}

public enum ServiceRepairBy { InHouse = 1, BrandServiceCentre = 2, Supplier = 3 }

public enum ServiceResolution
{
    None = 0,
    Repaired = 1,
    Replaced = 2,
    ReturnedUnrepaired = 3,
    Refunded = 4,
    RejectedByBrand = 5,
}
