using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Infrastructure.Identity;

/// <summary>
/// BCrypt-backed <see cref="IPasswordHasher"/> using BCrypt.Net-Next (work factor 12).
/// </summary>
public class BcryptPasswordHasher : IPasswordHasher
{
    /// <summary>
    /// Each step up doubles hashing cost; changing it affects only new hashes, since the factor is
    /// stored in each hash.
    /// </summary>
    private const int WorkFactor = 12;

    public string Hash(string plainTextPassword) =>
        BCrypt.Net.BCrypt.HashPassword(plainTextPassword, WorkFactor);

    /// <summary>
    /// Returns false instead of throwing on a hash the library cannot parse.
    /// </summary>
    public bool Verify(string plainTextPassword, string hash)
    {
        try
        {
            return BCrypt.Net.BCrypt.Verify(plainTextPassword, hash);
        }
        catch (Exception)
        {
            // Be lenient about malformed/legacy hashes: treat any verification error
            // as a non-match rather than a server exception.
            return false;
        }
    }
}
