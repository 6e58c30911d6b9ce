using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ElraTro.Desktop.Host.DataSecure;

/// <summary>
/// Encryption for company backups uploaded to the cloud, as a small
/// self-describing "chunked AES-256-GCM" container built only on the
/// classes that ship with .NET:
///
///   licenseSalt – 16 random bytes from <see cref="NewSalt"/>.
///   masterKey = PBKDF2-SHA256(passphrase, licenseSalt, 310 000).
///               Deliberately slow, to resist guessing weak passphrases.
///   keyCheck  = HMAC-SHA256(masterKey, fixed label) as lowercase hex, so a
///               mistyped passphrase can be caught before an upload.
///   file key  = HKDF-SHA256(masterKey, per-file salt, "Data Secure file v1")
///
/// Every chunk is encrypted under the one file key with its own nonce: an
/// 8-byte random file nonce and a 4-byte big-endian chunk index. The final
/// chunk is flagged by a negative length and a last-chunk byte in the AAD,
/// and the header is bound as AAD, so truncation and chunk reordering both
/// fail authentication.
/// </summary>
public static class DataSecureCrypto
{
    /// <summary>PBKDF2 rounds. Changing this later would orphan old backups,
    /// which is why it is kept with the container format in one place.</summary>
    public const int Pbkdf2Rounds = 310_000;

    private const int ChunkSize = 1024 * 1024; // 1 MiB plaintext per chunk
    private const int TagSize = 16;            // AES-GCM tag
    /// <summary>
    /// 5 magic + 16 salt + 8 file nonce + 4 chunk size = 33 bytes. TagSize stands in for the
    /// 16-byte salt length.
    /// </summary>
    private const int HeaderSize = 5 + TagSize + 8 + 4;
    private static readonly byte[] Magic = "ECDS1"u8.ToArray();

    /// <summary>Fresh 16-byte salt. Its loss means backups derived from it
    /// can never be opened again, by design.</summary>
    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(TagSize);

    public static byte[] MasterKey(string passphrase, byte[] licenseSalt) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passphrase), licenseSalt, Pbkdf2Rounds,
            HashAlgorithmName.SHA256, 32);

    /// <summary>Lowercase hex check value stored locally so a mistyped
    /// passphrase is caught before an unreadable backup is uploaded.</summary>
    public static string KeyCheck(byte[] masterKey) =>
        Convert.ToHexString(HMACSHA256.HashData(masterKey, "ElraTro Data Secure key check v1"u8))
            .ToLowerInvariant();

    // --- encrypt / decrypt -------------------------------------------------

    public static void Encrypt(Stream input, Stream output, byte[] masterKey)
    {
        var salt = NewSalt();
        var fileNonce = RandomNumberGenerator.GetBytes(8);

        // Header (bound as AAD into every chunk): magic | salt | file nonce | chunk size.
        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        salt.CopyTo(header, 5);
        fileNonce.CopyTo(header, 21);
        // Offsets follow the layout: salt at 5, nonce at 5 + 16 = 21, chunk size at 21 + 8 = 29.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(29), ChunkSize);
        output.Write(header);

        var fileKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, 32, salt,
            "ElraTro Data Secure file v1"u8.ToArray());
        using var gcm = new AesGcm(fileKey, TagSize);

        var plain = new byte[ChunkSize];
        var cipher = new byte[ChunkSize];
        // One chunk is read ahead so the loop knows whether the current chunk is the last before
        // encrypting it.
        var read = ReadFull(input, cipher);
        uint index = 0;
        do
        {
            (plain, cipher) = (cipher, plain);   // plaintext lives in `plain`
            var len = read;
            // A short read means end of input, so a shorter chunk is always marked last. An empty
            // input still yields one empty final chunk.
            read = len == ChunkSize ? ReadFull(input, cipher) : 0;
            var last = read == 0;

            var ct = new byte[len];
            var tag = new byte[TagSize];
            // The nonce is unique per chunk only while the index does not wrap past 2^32 chunks,
            // which is about 4 PiB at 1 MiB each.
            gcm.Encrypt(Nonce(fileNonce, index), plain.AsSpan(0, len), ct, tag, Aad(header, index, last));

            Span<byte> chunkHeader = stackalloc byte[4];
            // The final length is stored as -len-1 so a zero-length last chunk is still negative:
            // 0 becomes -1 and 5 becomes -6.
            BinaryPrimitives.WriteInt32LittleEndian(chunkHeader, last ? -len - 1 : len);
            output.Write(chunkHeader);
            output.Write(ct);
            output.Write(tag);
            index++;
        } while (read != 0);
    }

    public static void Decrypt(Stream input, Stream output, byte[] masterKey)
    {
        var header = new byte[HeaderSize];
        if (ReadFull(input, header) != HeaderSize || !header.AsSpan(0, 5).SequenceEqual(Magic))
            throw new CryptographicException("This is not a Data Secure backup.");

        var salt = header.AsSpan(5, TagSize).ToArray();
        var fileNonce = header.AsSpan(21, 8).ToArray();
        var chunkSize = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(29));
        // The chunk size comes from the file and is bounded to 16 MiB so a damaged header cannot
        // force a huge allocation.
        if (chunkSize <= 0 || chunkSize > 16 * 1024 * 1024)
            throw new CryptographicException("The backup is damaged.");

        var fileKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, 32, salt,
            "ElraTro Data Secure file v1"u8.ToArray());
        using var gcm = new AesGcm(fileKey, TagSize);

        var lenBuf = new byte[4];
        var tag = new byte[TagSize];
        uint index = 0;
        bool last;
        do
        {
            // Input that ends before a flagged last chunk is rejected, which is how truncation is
            // detected.
            if (ReadFull(input, lenBuf) != 4) throw new CryptographicException("The backup is incomplete.");
            var raw = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
            last = raw < 0;
            var len = last ? -raw - 1 : raw;
            if (len < 0 || len > chunkSize) throw new CryptographicException("The backup is damaged.");

            var ct = new byte[len];
            if (ReadFull(input, ct) != len || ReadFull(input, tag) != TagSize)
                throw new CryptographicException("The backup is incomplete.");

            var plain = new byte[len];
            gcm.Decrypt(Nonce(fileNonce, index), ct, tag, plain, Aad(header, index, last));
            // Each chunk is written as soon as it authenticates, so a later failure leaves earlier
            // plaintext already in the output.
            output.Write(plain);
            index++;
        } while (!last);
    }

    private static byte[] Nonce(byte[] prefix, uint index)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        // 8 prefix bytes + 4 index bytes make the 12-byte nonce that AES-GCM requires.
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), index);
        return nonce;
    }

    private static byte[] Aad(byte[] header, uint index, bool last)
    {
        var aad = new byte[header.Length + 5];
        header.CopyTo(aad, 0);
        BinaryPrimitives.WriteUInt32BigEndian(aad.AsSpan(header.Length), index);
        // The last flag is authenticated, so flipping the sign of a length makes the tag check
        // fail.
        aad[^1] = last ? (byte)1 : (byte)0;
        return aad;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked. This loops until the buffer is full or the
    /// stream ends, so a count below the buffer length always means end of stream.
    /// </summary>
    private static int ReadFull(Stream s, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var n = s.Read(buffer, total, buffer.Length - total);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}
