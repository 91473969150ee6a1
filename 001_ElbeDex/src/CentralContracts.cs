/*
 * Declares immutable records for a staff upload session's JSON messages: a verification result, a
 * completion request, and a start request, start result and status result for identity checks.
 * Each positional property is pinned to a fixed camelCase JSON key through JsonPropertyName, so
 * renaming a C# member does not change the key it reads or writes.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// The last three parameters have defaults, so callers can construct it without them, and
/// System.Text.Json gives a missing key that default rather than null.
/// </summary>
public sealed record CentralStaffUploadVerifyResult(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("sessionToken")] string SessionToken,
    [property: JsonPropertyName("storeName")] string StoreName,
    [property: JsonPropertyName("staffName")] string StaffName,
    [property: JsonPropertyName("requireContract")] bool RequireContract,
    [property: JsonPropertyName("requireHealthCertificate")] bool RequireHealthCertificate,
    [property: JsonPropertyName("useElectronicContract")] bool UseElectronicContract,
    [property: JsonPropertyName("contractBodyText")] string ContractBodyText,
    [property: JsonPropertyName("hasContractFile")] bool HasContractFile,
    [property: JsonPropertyName("hasHealthCertificateFile")] bool HasHealthCertificateFile,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("isIdentityVerified")] bool IsIdentityVerified = false,
    [property: JsonPropertyName("verifiedName")] string VerifiedName = "",
    [property: JsonPropertyName("employerSignatureImageBase64")] string EmployerSignatureImageBase64 = "");

public sealed record CentralStaffUploadCompleteRequest(
    [property: JsonPropertyName("sessionToken")] string SessionToken,
    [property: JsonPropertyName("signerName")] string SignerName);

/// <summary>
/// Holds only the session token, under the same sessionToken key used by the verify result and
/// completion request.
/// </summary>
public sealed record CentralStaffUploadIdentityStartRequest(
    [property: JsonPropertyName("sessionToken")] string SessionToken);

/// <summary>
/// IsAlreadyVerified and VerifiedName default to false and empty when absent.
/// </summary>
public sealed record CentralStaffUploadIdentityStartResult(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("verificationUrl")] string VerificationUrl,
    [property: JsonPropertyName("isAlreadyVerified")] bool IsAlreadyVerified = false,
    [property: JsonPropertyName("verifiedName")] string VerifiedName = "");

/// <summary>
/// Unlike the start result, every parameter here must be supplied, since none has a default.
/// </summary>
public sealed record CentralStaffUploadIdentityStatusResult(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("isCompleted")] bool IsCompleted,
    [property: JsonPropertyName("isVerified")] bool IsVerified,
    [property: JsonPropertyName("verifiedName")] string VerifiedName);
