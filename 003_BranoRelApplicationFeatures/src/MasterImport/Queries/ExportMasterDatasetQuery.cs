/*
 * Declares a company-scoped MediatR request that returns a master export dataset, with a
 * TemplateOnly flag defaulting to false.
 */
using BranoRel.Application.Features.MasterImport.Dtos;
using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.MasterImport.Queries;

public record ExportMasterDatasetQuery(Guid CompanyId, string MasterType, bool TemplateOnly = false) : IRequest<MasterExportDatasetDto>, ICompanyScopedRequest;
