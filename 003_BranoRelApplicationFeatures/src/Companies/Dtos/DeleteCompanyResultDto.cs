/*
 * Reports a company deletion's outcome by company id and name, with a success flag and a message.
 */
using System;

namespace BranoRel.Application.Features.Companies.Dtos;

public record DeleteCompanyResultDto(
    Guid CompanyId,
    string CompanyName,
    bool Success,
    string Message);
