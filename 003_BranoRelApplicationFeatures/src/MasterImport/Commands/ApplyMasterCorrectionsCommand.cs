using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MasterImport.Dtos;
using MediatR;

namespace BranoRel.Application.Features.MasterImport.Commands;

/// <summary>
/// MasterType: the kind of master data being corrected.
/// Rows: one header-to-value map per row.
/// </summary>
public record ApplyMasterCorrectionsCommand(
    Guid CompanyId,
    string MasterType,
    List<Dictionary<string, string>> Rows
) : IRequest<ApplyMasterCorrectionsResultDto>, ICompanyScopedRequest;
