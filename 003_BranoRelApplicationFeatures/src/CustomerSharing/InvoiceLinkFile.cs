/*
 * Immutable record linking a file path and name to a company, voucher and expiry time.
 */
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.CustomerSharing;

public sealed record InvoiceLinkFile(string Path, string FileName, Guid CompanyId, Guid VoucherId, DateTimeOffset ExpiresAt);
