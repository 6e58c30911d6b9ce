/*
 * Filing statuses for e-invoice and e-way bill records; ReadyToFile is 0, the default.
 */
namespace BranoRel.Domain.Entities.Compliance;

public enum EInvoiceRecordStatus { ReadyToFile = 0, Acknowledged = 1, Cancelled = 2 }

public enum EWayBillRecordStatus { ReadyToFile = 0, Acknowledged = 1, Cancelled = 2 }
