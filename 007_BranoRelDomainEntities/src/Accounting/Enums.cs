/*
 * Status and option enums for accounting workflows: bank line matching, load sheets, order and
 * gateway payments, payment reconciliation, route collections, credit references and filing or
 * sync settings. Most start at 1, but GstFilingEnvironment, PaymentReconStatus and TallySyncMethod
 * use 0 for their first member, so an unset value of those types reads as that member.
 */
namespace BranoRel.Domain.Entities.Accounting;

public enum BalanceConfirmationStatus { Confirmed = 1, Disputed = 2 }

public enum BankLineStatus { Unmatched = 1, Matched = 2, Ignored = 3 }

public enum CreditReferenceKind { SalesReturn = 1, Exchange = 2 }

public enum GstFilingEnvironment { Sandbox = 0, Production = 1 }

public enum LoadSheetStatus { Draft = 1, Loaded = 2, Dispatched = 3, Delivered = 4, Cancelled = 5 }

public enum OrderPaymentMethod { Upi = 1, Gateway = 2 }

public enum OrderPaymentStatus { Initiated = 1, Received = 2, Failed = 3 }

public enum PaymentGatewayOrderStatus { Created = 1, Paid = 2, Failed = 3 }

public enum PaymentReconStatus { NotApplicable = 0, Awaiting = 1, Credited = 2, NotCredited = 3 }

public enum RouteCollectionStatus { Collected = 1, HandedOver = 2, Cancelled = 3 }

public enum TallySyncMethod { DirectHttp = 0, HotFolder = 1, Both = 2 }
