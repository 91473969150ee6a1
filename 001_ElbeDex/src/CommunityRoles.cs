/*
 * Turns free-form role strings into a fixed set of board permission levels and decides whether a
 * user may read or write a board. Reads and writes normalize unknown values in opposite
 * directions: reads fall back to Public and writes fall back to Member. Site managers pass both
 * checks before any role is looked at. The label methods and WriteBlockedReason give user-facing
 * text for the same normalized values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// 커뮤니티 게시판 권한 값과 그 이름표(사용자 화면/관리 화면 글월).
/// </summary>
public static class CommunityRoles
{
    public const String Public   = "public";
    public const String Member   = "member";
    public const String Verified = "verified";
    public const String Business = "business";
    public const String Manager  = "manager";

    /// <summary>쓰기 권한 선택지 - 누구나(Public)는 쓰기 대상이 아니므로 여기에 없다.</summary>
    public static readonly IReadOnlyList<String> All = [Member, Verified, Business, Manager];

    /// <summary>읽기 권한 선택지 - 쓰기와 달리 Public(비로그인 포함 누구나)이 여기에 포함된다.</summary>
    public static readonly IReadOnlyList<String> ReadAll = [Public, Member, Verified, Business, Manager];

    /// <summary>
    /// Trims and lowercases before the lookup, so " Verified " matches "verified"; Public is not in
    /// All, so "public", null or empty input all become Member.
    /// </summary>
    public static String Normalize(String? role)
    {
        var r = (role ?? String.Empty).Trim().ToLowerInvariant();
        return All.Contains(r) ? r : Member;
    }

    /// <summary>읽기 권한 - 선택지에 없는 값은 가장 개방적인 Public(누구나)으로 돌린다(쓰기의 Normalize는 반대로 가장 제한적인 Member로 맞는다).</summary>
    public static String NormalizeRead(String? role)
    {
        var r = (role ?? String.Empty).Trim().ToLowerInvariant();
        return ReadAll.Contains(r) ? r : Public;
    }

    /// <summary>
    /// Goes through Normalize, so Member, Public and unknown values all fall to the default label.
    /// </summary>
    public static String Label(String? role)
        => Normalize(role) switch
        {
            Verified => "인증회원 이상",
            Business => "사업자등록증 인증회원",
            Manager  => "관리자만",
            _        => "회원 누구나",
        };

    /// <summary>
    /// The default arm covers Public and every unrecognized value, because NormalizeRead maps those
    /// to Public.
    /// </summary>
    public static String ReadLabel(String? role)
        => NormalizeRead(role) switch
        {
            Member   => "로그인한 회원",
            Verified => "인증회원 이상",
            Business => "사업자등록증 인증회원만",
            Manager  => "관리자만",
            _        => "누구나",
        };

    /// <summary>읽기 권한 - 관리자는 항상 지나간다.</summary>
    public static Boolean CanRead(String requiredRole, Boolean signedIn, Boolean identityVerified, Boolean businessRegistered, Boolean canManageSite, Boolean businessApproved = false)
    {
        // Because this check comes first, the Manager arm below only ever denies users who cannot
        // manage the site.
        if (canManageSite)
        {
            return true;
        }

        // Verified needs both identity verification and business registration, while Business
        // looks only at the approval flag.
        return NormalizeRead(requiredRole) switch
        {
            Manager  => false,
            Verified => signedIn && identityVerified && businessRegistered,
            Business => signedIn && businessApproved,
            Member   => signedIn,
            _        => true, // Public - 비로그인(아예 로그인 자체를 안 한 상태)도 누구나 읽는다.
        };
    }

    public static String WriteBlockedReason(String requiredRole, Boolean signedIn)
    {
        if (!signedIn)
        {
            return "로그인하면 글을 쓸 수 있습니다.";
        }

        // Checked only after the sign-in message, which takes precedence; Member, Public and
        // unknown roles return an empty string.
        return Normalize(requiredRole) switch
        {
            Manager  => "이 게시판은 관리자만 글을 쓸 수 있습니다.",
            Verified => "본인인증과 사업자정보를 등록하면 글을 쓸 수 있습니다.",
            Business => "사업자등록증을 올려 승인을 받으면 글을 쓸 수 있습니다.",
            _        => String.Empty,
        };
    }

    /// <summary>
    /// Takes no sign-in flag, unlike CanRead; Member, Public and unknown roles return true whatever
    /// the verification flags are.
    /// </summary>
    public static Boolean CanWrite(String requiredRole, Boolean identityVerified, Boolean businessRegistered, Boolean canManageSite, Boolean businessApproved = false)
    {
        if (canManageSite)
        {
            return true;
        }

        return Normalize(requiredRole) switch
        {
            Manager  => false,
            Verified => identityVerified && businessRegistered,
            Business => businessApproved,
            _        => true,
        };
    }
}
