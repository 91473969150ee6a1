/*
 * Immutable records carry the inputs for member registration, vehicle registration and
 * identity-verification updates, with value-based equality.
 */
using System;

namespace ElbeDex;

/// <summary>
/// PC number and the three identity-verification fields default to empty strings, so callers may
/// omit them.
/// </summary>
public sealed record MemberRegistrationRequest(string MemberId, string MemberName, string Password, string Gender, DateTime BirthDate, string ContactNumber, string GuardianContact, string PcNumber = "", string IdentityVerificationId = "", string IdentityVerificationDate = "", string IdentityVerificationHistory = "");

public sealed record MemberVehicleRegistrationRequest(string MemberId, string VehicleNumber, string Password = "");

public sealed record MemberIdentityVerificationUpdateRequest(string MemberId, string Password, string IdentityVerificationId, DateTime BirthDate);
