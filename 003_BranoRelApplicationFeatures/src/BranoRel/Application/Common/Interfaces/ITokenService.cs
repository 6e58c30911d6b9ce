/*
 * Declares token issuing: one call builds a token pair from identity, permissions and company
 * access, another hashes a raw token.
 */
namespace BranoRel.Application.Common.Interfaces;

public interface ITokenService
{
    TokenPair GenerateTokenPair(Guid userId, string email, IEnumerable<string> permissions, Guid? companyId,
        IEnumerable<Guid> accessibleCompanyIds, bool hasAllCompanyAccess, string deviceInfo, string ipAddress,
        IEnumerable<string>? allowedReportKeys = null);
    string HashToken(string rawToken);
}
