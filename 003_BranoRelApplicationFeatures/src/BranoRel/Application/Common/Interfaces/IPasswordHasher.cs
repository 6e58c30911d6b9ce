/*
 * Turns a plain-text password into a hash string and checks a plain-text password against such a
 * hash.
 */
namespace BranoRel.Application.Common.Interfaces;

public interface IPasswordHasher
{
    string Hash(string plainTextPassword);
    bool Verify(string plainTextPassword, string hash);
}
