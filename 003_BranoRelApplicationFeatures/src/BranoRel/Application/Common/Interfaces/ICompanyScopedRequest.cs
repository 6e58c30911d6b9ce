/*
 * Marks a request as tied to one company by exposing the CompanyId it targets.
 */
namespace BranoRel.Application.Common.Interfaces;

public interface ICompanyScopedRequest
{
    Guid CompanyId { get; }
}
