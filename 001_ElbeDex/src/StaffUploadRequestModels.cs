/*
 * Immutable records carry the inputs and results of staff upload-request operations: creating a
 * request, reading its status, listing requests, deleting one, and verifying by phone and
 * password. The result records pair a Success flag with a Message, and timestamps are held as
 * strings, not date types.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CentralStaffUploadRequestCreateResult(
    bool Success,
    string Message,
    string RequestId,
    string UploadUrl,
    string ExpiresAtUtc);

/// <summary>
/// The last two parameters are optional, so callers that omit them get an unverified snapshot with
/// an empty verified name.
/// </summary>
public sealed record CentralStaffUploadRequestStatusSnapshot(
    string RequestId,
    string StaffName,
    string PhoneNumberMasked,
    bool RequireContract,
    bool RequireHealthCertificate,
    bool UseElectronicContract,
    string Status,
    bool HasContractFile,
    bool HasHealthCertificateFile,
    string SignerName,
    string CreatedAtUtc,
    string ExpiresAtUtc,
    string SubmittedAtUtc,
    string UploadUrl,
    bool IsIdentityVerified = false,
    string VerifiedName = "");

public sealed record CentralStaffUploadRequestListResult(
    bool Success,
    string Message,
    List<CentralStaffUploadRequestStatusSnapshot> Requests);

public sealed record CentralStaffUploadRequestDeleteResult(
    bool Success,
    string Message);

/// <summary>
/// 제출 요청 링크를 열 때 본인 휴대폰번호 + 비밀번호로 인증.
/// </summary>
public sealed record CentralStaffUploadVerifyRequest(
    string PhoneNumber,
    string Password);
