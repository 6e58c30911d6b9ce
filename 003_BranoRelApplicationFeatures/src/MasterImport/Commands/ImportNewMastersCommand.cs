using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.MasterImport.Commands;

/// <summary>
/// Creates new master records from an Excel workbook.
/// </summary>
public record ImportNewMastersCommand(
    Guid CompanyId,
    string MasterType,
    List<Dictionary<string, string>> Rows,
    bool UpdateExisting = false,
    bool ConfirmRecycleBinRestore = false)
    : IRequest<BranoRel.Application.Features.MasterImport.Dtos.ImportNewMastersResultDto>, ICompanyScopedRequest;
