/*
 * Carries recommended CPU, RAM and disk figures with a named tier and its reason.
 */
namespace BranoRel.Api.Controllers;

public record HardwareBaselineDto(
	int RecommendedCpuCores,
	int RecommendedRamGb,
	int RecommendedFreeDiskPercent,
	int MinimumFreeDiskGb,
	string Tier,
	string TierReason);
