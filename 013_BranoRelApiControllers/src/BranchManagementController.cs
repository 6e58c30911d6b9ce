/*
 * Declares immutable request records for creating and updating a branch, setting its activation
 * status, claiming an enrollment with an OTP, and revoking a credential.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Only BranchCode and BranchName are required; every other field defaults to null, and
/// IsHeadquarters defaults to false.
/// </summary>
public record CreateBranchRequest(
    string BranchCode,
    string BranchName,
    string? Address = null,
    string? City = null,
    string? State = null,
    string? Pincode = null,
    string? PhoneNumber = null,
    string? Email = null,
    string? Gstin = null,
    bool IsHeadquarters = false,
    string? NumberPrefix = null,
    string? NumberSuffix = null);

/// <summary>
/// Unlike the create record, this one has no BranchCode field.
/// </summary>
public record UpdateBranchRequest(
    string BranchName,
    string? Address = null,
    string? City = null,
    string? State = null,
    string? Pincode = null,
    string? PhoneNumber = null,
    string? Email = null,
    string? Gstin = null,
    string? NumberPrefix = null,
    string? NumberSuffix = null);

public record SetBranchStatusRequest(BranchActivationStatus Status);

public record ClaimEnrollmentRequest(
    string BranchCode,
    string OtpCode,
    string DeviceIdentifier,
    string DeviceLabel);

public record RevokeCredentialRequest(string Reason);
