/*
 * Marks an entity as belonging to a single company through its CompanyId.
 */
namespace BranoRel.Domain.Common;

public interface ICompanyScoped
{
    Guid CompanyId { get; }
}
