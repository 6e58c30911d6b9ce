/*
 * Pairs a company with its strict credit limit enforcement flag.
 */
using System;

namespace BranoRel.Application.Features.PartyPortal.Dtos;

public record PartyOrderSettingDto(
    Guid CompanyId,
    bool StrictCreditLimitEnforcement);
