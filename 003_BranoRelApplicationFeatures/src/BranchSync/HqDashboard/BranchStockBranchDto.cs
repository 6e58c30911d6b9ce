/*
 * Immutable record holding a branch's id, code, name and headquarters flag.
 */
namespace BranoRel.Application.Features.BranchSync.HqDashboard;

public sealed record BranchStockBranchDto(Guid BranchId, string BranchCode, string BranchName, bool IsHeadquarters);
