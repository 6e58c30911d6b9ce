/*
 * Licences are built with Info and signed with Sign. They are then either passed through
 * LicenseCodec (serialize, deserialize, verify against a public key) or handed straight to
 * LicenseValidator.Evaluate with the ThisPc fingerprint. Because Now is fixed, every expiry,
 * refresh and days-left result is worked out against the same moment on each run, whatever the
 * real clock says. The tampering theory checks that Verify rejects each change and that the null
 * it returns evaluates to Invalid.
 */
using System.Security.Cryptography;
using System.Text;
using ElraTro.Licensing;

namespace ElraTro.Licensing.Tests;

/// <summary>
/// Licences here are signed with a throwaway key made for each run; the product's own key
/// (LicensePublicKey) refuses them, as the first test shows.
/// </summary>
public class LicenseCheckTests
{
    private static readonly DateTime Now = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// ThisPc carries the same three hashes that Info binds a licence to by default, so a default
    /// licence matches this machine on every hash.
    /// </summary>
    private static readonly MachineIdentity ThisPc = new() { Hashes = ["a1", "b2", "c3"] };

    /// <summary>
    /// With no hashes passed, the licence lists a1, b2 and c3. Passing any hashes replaces that
    /// list, which lets a test bind the licence to a machine that only partly matches.
    /// </summary>
    private static LicenseInfo Info(DateTime? validUntil = null, params string[] hashes) => new()
    {
        LicenseId = "L-1",
        ActivationId = "A-1",
        Customer = "Test Traders",
        IssuedAtUtc = Now.AddDays(-1),
        RefreshBeforeUtc = Now.AddDays(30),
        ValidUntilUtc = validUntil,
        MachineHashes = hashes.Length > 0 ? hashes.ToList() : ["a1", "b2", "c3"],
    };

    /// <summary>
    /// The signature covers the exact UTF-8 payload bytes (SHA-256, PKCS#1 v1.5), which are then
    /// Base64-encoded. Any change to those bytes or to the signature breaks verification. The
    /// format defaults to the codec's own but can be overridden.
    /// </summary>
    private static SignedLicense Sign(LicenseInfo info, RSA key, int format = LicenseCodec.LicenseFormat)
    {
        var payload = LicenseJson.SerializeToUtf8(info);
        return new SignedLicense
        {
            Format = format,
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        };
    }

    [Fact]
    public void A_licence_written_to_the_file_and_read_back_verifies_only_with_the_key_that_signed_it()
    {
        using var testKey = RSA.Create(2048);
        // The licence goes to its text form and back before it is verified, so this also checks
        // that serialization keeps the payload and signature intact.
        var text = LicenseCodec.Serialize(Sign(Info(Now.AddDays(100)), testKey));
        var read = LicenseCodec.Deserialize(text);

        var info = LicenseCodec.Verify(read, testKey.ExportParameters(false));
        Assert.NotNull(info);
        Assert.Equal(Now.AddDays(100), info!.ValidUntilUtc);
        // IssuedAtUtc must come back with Kind Utc after the JSON round trip.
        Assert.Equal(DateTimeKind.Utc, info.IssuedAtUtc.Kind);
        Assert.Equal(3, info.MachineHashes.Count);

        // The product's built-in public key did not sign this licence, so Verify returns null
        // instead of the info.
        Assert.Null(LicenseCodec.Verify(read, LicensePublicKey.Parameters));
    }

    public static TheoryData<string> Tampering => new() { "payload", "signature", "unsigned", "grant-format" };

    [Theory]
    [MemberData(nameof(Tampering))]
    public void A_tampered_or_unsigned_licence_is_refused(string how)
    {
        using var testKey = RSA.Create(2048);
        var signed = Sign(Info(Now.AddDays(100)), testKey);
        switch (how)
        {
            case "payload":
                // The customer name inside the signed JSON is swapped after signing, so the
                // payload no longer matches the signature.
                signed.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    Encoding.UTF8.GetString(Convert.FromBase64String(signed.Payload)).Replace("Test Traders", "Other Traders")));
                break;
            case "signature":
                var sig = Convert.FromBase64String(signed.Signature);
                // Flipping every bit of one byte keeps the signature's length but breaks it.
                sig[10] ^= 0xFF;
                signed.Signature = Convert.ToBase64String(sig);
                break;
            case "unsigned":
                signed.Signature = string.Empty;
                break;
            case "grant-format":
                // This format number differs from the one Sign used, and Verify must refuse it
                // even though the payload and signature are untouched.
                signed.Format = 101;
                break;
        }

        var info = LicenseCodec.Verify(signed, testKey.ExportParameters(false));
        Assert.Null(info);
        // Evaluate takes the null that Verify returned and reports Invalid, with IsUsable false.
        var check = LicenseValidator.Evaluate(info, ThisPc, Now);
        Assert.Equal(LicenseState.Invalid, check.State);
        Assert.False(check.IsUsable);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("")]
    [InlineData("{\"format\":1}")]
    public void Text_that_is_not_a_licence_file_reads_as_none(string text)
    {
        // Non-JSON text, an empty string and JSON with no payload or signature all deserialize to
        // null instead of throwing.
        Assert.Null(LicenseCodec.Deserialize(text));
    }

    [Fact]
    public void A_current_licence_for_this_pc_is_usable()
    {
        var check = LicenseValidator.Evaluate(Info(Now.AddDays(10)), ThisPc, Now);
        Assert.Equal(LicenseState.Valid, check.State);
        Assert.True(check.IsUsable);
        // ValidUntilUtc is ten days after Now, so DaysLeft is 10.
        Assert.Equal(10, check.DaysLeft);
    }

    [Fact]
    public void An_expired_licence_evaluates_to_expired()
    {
        var check = LicenseValidator.Evaluate(Info(Now.AddDays(-1)), ThisPc, Now);
        Assert.Equal(LicenseState.Expired, check.State);
        Assert.False(check.IsUsable);
    }

    [Fact]
    public void Winding_the_clock_back_does_not_revive_an_ended_licence()
    {
        // Now is five days before the end date, but lastSeenUtc is a day past it. The result is
        // Expired, so a clock that reads earlier than the last time seen does not reopen the
        // licence.
        var check = LicenseValidator.Evaluate(Info(Now.AddDays(5)), ThisPc, Now, lastSeenUtc: Now.AddDays(6));
        Assert.Equal(LicenseState.Expired, check.State);
    }

    [Fact]
    public void A_licence_past_its_check_in_deadline_needs_to_go_online()
    {
        var info = Info(Now.AddDays(100));
        // The end date is far off, but the check-in deadline passed a minute ago, which yields
        // Offline rather than Valid or Expired.
        info.RefreshBeforeUtc = Now.AddMinutes(-1);
        var check = LicenseValidator.Evaluate(info, ThisPc, Now);
        Assert.Equal(LicenseState.Offline, check.State);
        Assert.False(check.IsUsable);
    }

    [Theory]
    [InlineData("x1,y2,z3")]   // nothing in common
    [InlineData("a1,y2,z3")]   // only one of three
    [InlineData("")]           // a licence bound to no machine
    public void A_licence_for_another_machine_is_refused(string hashes)
    {
        var info = Info(Now.AddDays(100));
        // The split drops empty entries, so the "" case leaves the licence with no hashes at all.
        info.MachineHashes = hashes.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        var check = LicenseValidator.Evaluate(info, ThisPc, Now);
        Assert.Equal(LicenseState.Invalid, check.State);
        Assert.False(check.IsUsable);
    }

    [Fact]
    public void Two_matching_hardware_hashes_are_enough()
    {
        // a1 and b2 match ThisPc while zz does not, so two matches out of three are enough. The
        // null end date also shows that a licence without ValidUntilUtc stays usable.
        Assert.True(LicenseValidator.Evaluate(Info(null, "a1", "b2", "zz"), ThisPc, Now).IsUsable);
    }

    [Theory]
    [InlineData("ERPC-ABCDE-12345-FGHIJ-67890", true, "ERPC-ABCDE-12345-FGHIJ-67890")]
    [InlineData(" erpc abcde 12345 fghij 67890 ", true, "ERPC-ABCDE-12345-FGHIJ-67890")]
    [InlineData("ERPC-ABCDE-12345-FGHIJ", false, null)]
    [InlineData("XXXX-ABCDE-12345-FGHIJ-67890", false, null)]
    public void Licence_keys_are_checked_as_typed_and_sent_as_the_server_expects(string typed, bool acceptable, string? forServer)
    {
        // Case, surrounding spaces and spaces between groups are normalised to the upper-case
        // dashed form. A key with only four groups, or with a prefix other than ERPC, is refused.
        // ForServer is checked only for acceptable keys.
        Assert.Equal(acceptable, LicenseKeyFormat.IsAcceptable(typed));
        if (acceptable) Assert.Equal(forServer, LicenseKeyFormat.ForServer(typed));
    }

    [Fact]
    public void The_machine_fingerprint_is_stable()
    {
        var first = MachineFingerprint.Collect();
        Assert.NotEmpty(first.Hashes);
        // Two collections on the same machine must give the same hashes in the same order, since
        // Assert.Equal compares the sequences element by element.
        Assert.Equal(first.Hashes, MachineFingerprint.Collect().Hashes);
    }
}
