using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>An ERP voucher that the audit flagged as extra compared with Tally.</summary>
public record TallyErpExtraDto(
    Guid VoucherId,
    Guid IdempotencyKey,
    string VoucherTypeName,
    string VoucherNumber,
    DateOnly VoucherDate,
    string Kind,
    bool CreatedByImport,
    DateTimeOffset CreatedAtUtc);

/// <summary>Two-way audit of the mirrored range between Tally and the ERP.</summary>
public record TallyErpAuditDto(
    bool Reliable,
    DateOnly WindowFrom,
    DateOnly WindowTo,
    int TallyVouchers,
    int TallyCancelled,
    int ErpLiveVouchers,
    int ExtraDuplicates,
    int ExtraNotInTally,
    int ErpOnlyNotInTally,
    List<TallyAuditTypeRowDto> ByType,
    List<TallyErpExtraDto> Extras,
    bool ExtrasTruncated = false);

/// <summary>Min/max dates of the live vouchers the ERP holds, with their count.</summary>
public record TallyErpVoucherRangeDto(
    DateOnly? MinDate,
    DateOnly? MaxDate,
    int LiveVouchers);
