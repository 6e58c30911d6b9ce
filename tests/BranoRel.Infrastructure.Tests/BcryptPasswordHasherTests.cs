/*
 * Checks that the BCrypt hasher verifies a password against its own hash and refuses a
 * case-changed or empty attempt. When the stored hash is malformed or empty, it must return false
 * instead of throwing.
 */
using BranoRel.Infrastructure.Identity;

namespace BranoRel.Infrastructure.Tests;

public class BcryptPasswordHasherTests
{
    [Fact]
    public void Hash_verifies_the_same_password()
    {
        var hasher = new BcryptPasswordHasher();
        Assert.True(hasher.Verify("Secret#123", hasher.Hash("Secret#123")));
    }

    [Theory]
    [InlineData("secret#123")]
    [InlineData("")]
    public void Another_password_is_refused(string attempt)
    {
        var hasher = new BcryptPasswordHasher();
        Assert.False(hasher.Verify(attempt, hasher.Hash("Secret#123")));
    }

    [Theory]
    [InlineData("not-a-bcrypt-hash")]
    [InlineData("")]
    public void A_malformed_hash_is_refused_not_thrown(string hash) =>
        Assert.False(new BcryptPasswordHasher().Verify("Secret#123", hash));
}
