using System.Security.Cryptography;
using System.Text;

namespace BranoRel.Application.Features.PartyPortal.Common;

public static class PartyOrderLimits
{
    /// <summary>Max distinct lines on one order.</summary>
    public const int MaxLines = 300;

    /// <summary>Max quantity on a single line.</summary>
    public const decimal MaxQuantity = 1_000_000m;

    /// <summary>
    /// Maximum length of the order note.
    /// </summary>
    public const int MaxNote = 1_000;

    // The party order's idempotency key — DERIVED from the user and the
    // client's own request id instead of being a random key the client
    // could choose per retry.
    //
    // With no request id — an old client — each submit is simply a new
    // order. With one, the key is a pure function of (user, request id):
    // the same submit retried any number of times hashes to the same key,
    // so it lands once, however the retries were timed; a new submit is a
    // new request id, hence a new key.
    //
    // The user id is part of the hashed input, so two users cannot share a
    // key. A Guid holds 16 bytes, which is why the first 16 bytes of the
    // digest are used, not the digest itself.
    public static Guid OrderKey(Guid userId, Guid? clientRequestId)
    {
        // A null or empty request id gives a fresh random key, so such a submit is never matched
        // to an earlier one.
        if (clientRequestId is not Guid rid || rid == Guid.Empty)
            return Guid.NewGuid();

        // The "party-order" prefix and "N" formatting are part of the hashed input, so changing
        // either gives different keys for retries of submits already made.
        var bytes = SHA256.HashData(
            Encoding.UTF8.GetBytes($"party-order|{userId:N}|{rid:N}"));
        // A SHA-256 digest is 32 bytes and the Guid constructor takes exactly 16, so only the
        // first half is used.
        return new Guid(bytes.AsSpan(0, 16));
    }
}
