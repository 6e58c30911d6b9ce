namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Marker for a company-scoped request that may target a group company. Any other company-scoped
/// request is refused on a group company, which keeps no books of its own.
/// </summary>
public interface IAllowedOnGroupCompany
{
}
