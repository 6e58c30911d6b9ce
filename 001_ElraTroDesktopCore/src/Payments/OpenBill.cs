namespace ElraTro.Desktop.Core.Payments;

/// <summary>An open supplier invoice and how much of it is still owed.</summary>
public sealed record OpenBill(string Reference, decimal Pending, DateOnly? BillDate, DateOnly? DueDate);

/// <summary>A share of a payment entry's amount settled against one bill.</summary>
public sealed record BillShare(string Reference, decimal Amount);
