/*
 * Holds per-staff counter permission flags, all allowed by default, and combines the flags of the
 * staff on duty into one effective set. Six newer flags are kept in nullable JSON fields; while a
 * field is null, its getter returns an older related flag, so older saved data still yields a
 * value. Resolve grants full access for temporary admin access, for any staff member listed as an
 * administrator, or when nobody is on duty. Otherwise it clones the first staff member's flags,
 * ORs in the rest, and finishes with Normalize so dependent flags are raised together. CountDenied
 * feeds both the summary text and the administrator-role check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// 근무자별 카운터 권한입니다.
///
/// 운영 요구사항상 권한은 조회가 아니라 행위 단위로 판단해야 하므로,
/// 기본값은 모두 허용으로 두며 사장/관리자가 체크한 항목만 추후 제한할 수 있습니다.
/// </summary>
public sealed class StaffCounterPermissions
{
    /// <summary>
    /// Every flag starts true, so a plain new() is already full access; CreateFullAccess and the
    /// fallback getters both rely on that default.
    /// </summary>
    public bool CanSettleSeats { get; set; } = true;
    public bool CanCancelSettlement { get; set; } = true;
    public bool CanSellProducts { get; set; } = true;
    public bool CanCancelPayments { get; set; } = true;
    public bool CanAdjustMemberTime { get; set; } = true;
    public bool CanAdjustRemainingTime { get; set; } = true;
    public bool CanManageMembers { get; set; } = true;
    public bool CanControlSeatPower { get; set; } = true;
    public bool CanUseRemoteControl { get; set; } = true;
    public bool CanEditSeatLayout { get; set; } = true;
    public bool CanViewSales { get; set; } = true;
    public bool CanManageCashVault { get; set; } = true;
    public bool CanEditProducts { get; set; } = true;
    public bool CanChangeSettings { get; set; } = true;
    public bool CanControlIotDevices { get; set; } = true;
    public bool CanManageKiosk { get; set; } = true;
    public bool CanManageStaff { get; set; } = true;
    // 아래 6개는 나중에 추가된 권한이라 구버전 데이터에는 필드가 없을 수 있다.
    // 공개 게터는 필드 부재(null)일 때 관련된 기존 권한 값으로 폴백한다.
    [JsonPropertyName("canGrantServiceTime")]
    [JsonInclude]
    private bool? _canGrantServiceTime;
    [JsonPropertyName("canWithdrawMileage")]
    [JsonInclude]
    private bool? _canWithdrawMileage;
    [JsonPropertyName("canViewPayments")]
    [JsonInclude]
    private bool? _canViewPayments;
    [JsonPropertyName("canUseMessages")]
    [JsonInclude]
    private bool? _canUseMessages;
    [JsonPropertyName("canPrintLabels")]
    [JsonInclude]
    private bool? _canPrintLabels;
    [JsonPropertyName("canManageStaffPermissions")]
    [JsonInclude]
    private bool? _canManageStaffPermissions;

    public bool CanGrantServiceTime
    {
        // The fallback is read live: while the field is null, turning CanAdjustMemberTime off also
        // turns this off. For example, JSON without canGrantServiceTime plus CanAdjustMemberTime
        // false gives false here.
        get => _canGrantServiceTime ?? CanAdjustMemberTime;
        // Any assignment stores a concrete value, so from then on this flag no longer follows its
        // fallback; this property cannot set the field back to null.
        set => _canGrantServiceTime = value;
    }

    public bool CanWithdrawMileage
    {
        get => _canWithdrawMileage ?? CanManageMembers;
        set => _canWithdrawMileage = value;
    }

    public bool CanViewPayments
    {
        get => _canViewPayments ?? CanViewSales;
        set => _canViewPayments = value;
    }

    public bool CanUseMessages
    {
        get => _canUseMessages ?? CanSellProducts;
        set => _canUseMessages = value;
    }

    public bool CanPrintLabels
    {
        get => _canPrintLabels ?? CanEditProducts;
        set => _canPrintLabels = value;
    }

    public bool CanManageStaffPermissions
    {
        get => _canManageStaffPermissions ?? CanManageStaff;
        set => _canManageStaffPermissions = value;
    }

    public static StaffCounterPermissions CreateFullAccess() =>
        new();

    /// <summary>
    /// The six newer flags are set explicitly here, so their fields are non-null and stay false
    /// even if an older flag is later turned on.
    /// </summary>
    public static StaffCounterPermissions CreateNoAccess() => new()
    {
        CanSettleSeats = false,
        CanCancelSettlement = false,
        CanSellProducts = false,
        CanCancelPayments = false,
        CanAdjustMemberTime = false,
        CanAdjustRemainingTime = false,
        CanManageMembers = false,
        CanControlSeatPower = false,
        CanUseRemoteControl = false,
        CanEditSeatLayout = false,
        CanViewSales = false,
        CanManageCashVault = false,
        CanEditProducts = false,
        CanChangeSettings = false,
        CanControlIotDevices = false,
        CanManageKiosk = false,
        CanManageStaff = false,
        CanGrantServiceTime = false,
        CanWithdrawMileage = false,
        CanViewPayments = false,
        CanUseMessages = false,
        CanPrintLabels = false,
        CanManageStaffPermissions = false,
    };

    public StaffCounterPermissions Clone()
    {
        // MemberwiseClone copies the nullable fields as they are, including null. The six
        // assignments below copy the effective getter values into the clone's fields. This fixes
        // each newer flag, so later changes to an older flag on the copy, such as the ORs in
        // Resolve, no longer move it. Example: a null service-time field with CanAdjustMemberTime
        // false becomes an explicit false on the copy.
        var copy = (StaffCounterPermissions)MemberwiseClone();
        copy.CanGrantServiceTime = CanGrantServiceTime;
        copy.CanWithdrawMileage = CanWithdrawMileage;
        copy.CanViewPayments = CanViewPayments;
        copy.CanUseMessages = CanUseMessages;
        copy.CanPrintLabels = CanPrintLabels;
        copy.CanManageStaffPermissions = CanManageStaffPermissions;
        return copy;
    }

    public StaffCounterPermissions Normalize()
    {
        // Normalize only ever turns flags on, never off, and it changes this instance in place.
        // For example, CanCancelSettlement true with CanSettleSeats false ends with both true.
        // Returning this lets callers chain it, as Resolve does.
        if (CanCancelSettlement) CanSettleSeats = true;
        if (CanCancelPayments) CanSellProducts = true;
        // 시간 강제 변경은 요금제 직접 적용이 가능한 근무자에게만 의미가 있으므로 상위 권한을 자동 보정합니다.
        if (CanAdjustRemainingTime) CanAdjustMemberTime = true;
        return this;
    }

    /// <summary>
    /// Every enum value maps to exactly one property; any value outside the enum is treated as
    /// denied.
    /// </summary>
    public bool HasPermission(StaffCounterPermissionKind kind) => kind switch
    {
        StaffCounterPermissionKind.SettleSeats => CanSettleSeats,
        StaffCounterPermissionKind.CancelSettlement => CanCancelSettlement,
        StaffCounterPermissionKind.SellProducts => CanSellProducts,
        StaffCounterPermissionKind.CancelPayments => CanCancelPayments,
        StaffCounterPermissionKind.AdjustMemberTime => CanAdjustMemberTime,
        StaffCounterPermissionKind.AdjustRemainingTime => CanAdjustRemainingTime,
        StaffCounterPermissionKind.ManageMembers => CanManageMembers,
        StaffCounterPermissionKind.ControlSeatPower => CanControlSeatPower,
        StaffCounterPermissionKind.UseRemoteControl => CanUseRemoteControl,
        StaffCounterPermissionKind.EditSeatLayout => CanEditSeatLayout,
        StaffCounterPermissionKind.ViewSales => CanViewSales,
        StaffCounterPermissionKind.ManageCashVault => CanManageCashVault,
        StaffCounterPermissionKind.EditProducts => CanEditProducts,
        StaffCounterPermissionKind.ChangeSettings => CanChangeSettings,
        StaffCounterPermissionKind.ControlIotDevices => CanControlIotDevices,
        StaffCounterPermissionKind.ManageKiosk => CanManageKiosk,
        StaffCounterPermissionKind.ManageStaff => CanManageStaff,
        StaffCounterPermissionKind.GrantServiceTime => CanGrantServiceTime,
        StaffCounterPermissionKind.WithdrawMileage => CanWithdrawMileage,
        StaffCounterPermissionKind.ViewPayments => CanViewPayments,
        StaffCounterPermissionKind.UseMessages => CanUseMessages,
        StaffCounterPermissionKind.PrintLabels => CanPrintLabels,
        StaffCounterPermissionKind.ManageStaffPermissions => CanManageStaffPermissions,
        _ => false,
    };

    /// <summary>
    /// Checks all 23 flags, 17 plain and 6 fallback-backed, through their getters, so a null newer
    /// field counts as whatever its fallback flag says. A result of 0 means everything is allowed.
    /// </summary>
    public int CountDenied() => new[]
    {
        CanSettleSeats, CanCancelSettlement, CanSellProducts, CanCancelPayments,
        CanAdjustMemberTime, CanAdjustRemainingTime, CanManageMembers, CanControlSeatPower,
        CanUseRemoteControl, CanEditSeatLayout, CanViewSales, CanManageCashVault,
        CanEditProducts, CanChangeSettings, CanControlIotDevices, CanManageKiosk, CanManageStaff,
        CanGrantServiceTime, CanWithdrawMileage, CanViewPayments, CanUseMessages, CanPrintLabels,
        CanManageStaffPermissions,
    }.Count(isAllowed => !isAllowed);

    public string ToSummaryText()
    {
        var denied = CountDenied();
        // Zero denials gives the full-allowed label; otherwise the count goes into the text, e.g.
        // 3 denied flags produce the restriction label with 3.
        return denied == 0 ? "전체 허용" : $"제한 {denied}건";
    }

    /// <summary>
    /// Unmapped kinds fall back to the enum's own name, so the method always returns some text.
    /// </summary>
    public static string GetDisplayName(StaffCounterPermissionKind kind) => kind switch
    {
        StaffCounterPermissionKind.SettleSeats => "좌석 정산·이용종료",
        StaffCounterPermissionKind.CancelSettlement => "정산 취소·복구",
        StaffCounterPermissionKind.SellProducts => "상품 판매·주문 처리",
        StaffCounterPermissionKind.CancelPayments => "결제 취소·환불",
        StaffCounterPermissionKind.AdjustMemberTime => "요금제 판매·시간 추가",
        StaffCounterPermissionKind.AdjustRemainingTime => "남은시간 임의 조정",
        StaffCounterPermissionKind.ManageMembers => "회원 정보 관리",
        StaffCounterPermissionKind.ControlSeatPower => "PC 전원·재시작",
        StaffCounterPermissionKind.UseRemoteControl => "원격 제어",
        StaffCounterPermissionKind.EditSeatLayout => "좌석 배치 편집",
        StaffCounterPermissionKind.ViewSales => "매출·통계 조회",
        StaffCounterPermissionKind.ManageCashVault => "시재·금고 관리",
        StaffCounterPermissionKind.EditProducts => "상품·요금제 편집",
        StaffCounterPermissionKind.ChangeSettings => "운영·환경 설정 변경",
        StaffCounterPermissionKind.ControlIotDevices => "IoT·RF 기기 제어",
        StaffCounterPermissionKind.ManageKiosk => "키오스크 관리",
        StaffCounterPermissionKind.ManageStaff => "근무자 관리",
        StaffCounterPermissionKind.GrantServiceTime => "무료 서비스시간 지급",
        StaffCounterPermissionKind.WithdrawMileage => "마일리지 현금 반환",
        StaffCounterPermissionKind.ViewPayments => "결제내역 조회",
        StaffCounterPermissionKind.UseMessages => "고객 메시지·전체 안내",
        StaffCounterPermissionKind.PrintLabels => "라벨 출력",
        StaffCounterPermissionKind.ManageStaffPermissions => "근무자 권한·계정 변경",
        _ => kind.ToString(),
    };
}

/// <summary>
/// 근무 중인 근무자들의 권한을 합쳐 현재 카운터에서 허용되는 행위를 계산합니다.
/// </summary>
public static class StaffCounterPermissionPolicy
{
    /// <summary>
    /// A permission set with at least one denial always wins over the role name. A null permission
    /// set makes the pattern test fail, so the role name alone decides. The role is trimmed and
    /// matched as a case-insensitive substring, so "Store Manager" qualifies, while a null or blank
    /// role never does.
    /// </summary>
    public static bool IsUnrestrictedAdministratorRole(string? role, StaffCounterPermissions? permissions)
    {
        // 제한된 권한이 하나라도 있으면 역할명과 무관하게 완전한 관리자로 보지 않는다.
        if (permissions?.CountDenied() is > 0)
        {
            return false;
        }
        var normalizedRole = role?.Trim() ?? string.Empty;
        // 역할명에 관리자 계열 명칭이 포함되면 전체 권한으로 본다.
        return new[] { "관리자", "사장", "점장", "매니저", "manager", "admin" }
            .Any(title => normalizedRole.Contains(title, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The checks run in a fixed order: temporary admin access first, then any administrator on
    /// duty, then an empty roster, and only then the OR merge across staff.
    /// </summary>
    public static StaffCounterPermissions Resolve(
        IReadOnlyDictionary<string, StaffCounterPermissions>? permissionsByStaffName,
        IEnumerable<string> activeStaffNames,
        bool hasTemporaryAdminAccess,
        IReadOnlyCollection<string> adminStaffNames)
    {
        if (hasTemporaryAdminAccess)
        {
            return StaffCounterPermissions.CreateFullAccess();
        }

        // Names are trimmed, blank or null entries are dropped, and duplicates are removed with
        // ordinal comparison, so "Kim" and "kim" count as two different people.
        var distinctNames = (activeStaffNames ?? Array.Empty<string>())
            .Select(staffName => (staffName ?? string.Empty).Trim())
            .Where(staffName => !string.IsNullOrWhiteSpace(staffName))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Administrator names get the same trimming, so " Kim " on the roster matches "Kim" here.
        // Matching is case-sensitive.
        var administratorNames = (adminStaffNames ?? Array.Empty<string>())
            .Select(staffName => (staffName ?? string.Empty).Trim())
            .Where(staffName => !string.IsNullOrWhiteSpace(staffName))
            .ToHashSet(StringComparer.Ordinal);

        // 관리자 근무자가 포함되어 있으면 전체 권한을 부여한다.
        if (distinctNames.Any(administratorNames.Contains))
        {
            return StaffCounterPermissions.CreateFullAccess();
        }

        // 근무자가 없으면 전체 허용을 유지한다.
        if (distinctNames.Count == 0)
        {
            // An empty roster after filtering, including a null name list, keeps every action
            // allowed.
            return StaffCounterPermissions.CreateFullAccess();
        }
        StaffCounterPermissions? resolved = null;
        foreach (var staffName in distinctNames)
        {
            // A staff member with no entry, or a null dictionary, counts as full access; under the
            // OR below this makes every flag in the result true.
            var permissions = TryResolvePermissions(permissionsByStaffName, staffName)
                ?? StaffCounterPermissions.CreateFullAccess();
            if (resolved is null)
            {
                // Cloning keeps the ORs and Normalize from changing the caller's stored entry. It
                // also fixes the newer flags, so the merge of an older flag cannot shift them.
                resolved = permissions.Clone();
                continue;
            }
            // OR 합산은 둘 중 하나라도 허용하면 허용합니다.
            resolved.CanSettleSeats |= permissions.CanSettleSeats;
            // Each flag is allowed if any staff member on duty allows it. For example, if A denies
            // CancelPayments and B allows it, the result allows it.
            resolved.CanCancelSettlement |= permissions.CanCancelSettlement;
            resolved.CanSellProducts |= permissions.CanSellProducts;
            resolved.CanCancelPayments |= permissions.CanCancelPayments;
            resolved.CanAdjustMemberTime |= permissions.CanAdjustMemberTime;
            resolved.CanAdjustRemainingTime |= permissions.CanAdjustRemainingTime;
            resolved.CanManageMembers |= permissions.CanManageMembers;
            resolved.CanControlSeatPower |= permissions.CanControlSeatPower;
            resolved.CanUseRemoteControl |= permissions.CanUseRemoteControl;
            resolved.CanEditSeatLayout |= permissions.CanEditSeatLayout;
            resolved.CanViewSales |= permissions.CanViewSales;
            resolved.CanManageCashVault |= permissions.CanManageCashVault;
            resolved.CanEditProducts |= permissions.CanEditProducts;
            resolved.CanChangeSettings |= permissions.CanChangeSettings;
            resolved.CanControlIotDevices |= permissions.CanControlIotDevices;
            resolved.CanManageKiosk |= permissions.CanManageKiosk;
            resolved.CanManageStaff |= permissions.CanManageStaff;
            // For the newer flags, |= reads the other staff member's effective value, including
            // any fallback, and writes an explicit value into the result.
            resolved.CanGrantServiceTime |= permissions.CanGrantServiceTime;
            resolved.CanWithdrawMileage |= permissions.CanWithdrawMileage;
            resolved.CanViewPayments |= permissions.CanViewPayments;
            resolved.CanUseMessages |= permissions.CanUseMessages;
            resolved.CanPrintLabels |= permissions.CanPrintLabels;
            resolved.CanManageStaffPermissions |= permissions.CanManageStaffPermissions;
        }
        // Normalize runs after the merge, so a dependency such as CancelPayments needing
        // SellProducts is applied to the combined result and not to each staff member separately.
        return (resolved ?? StaffCounterPermissions.CreateFullAccess()).Normalize();
    }

    /// <summary>
    /// Scans every entry and trims each key before an ordinal comparison, so stored keys with stray
    /// spaces still match. If several keys trim to the same name, the first one in enumeration
    /// order wins. With no match, FirstOrDefault returns a default pair whose Value is null, which
    /// the caller turns into full access.
    /// </summary>
    private static StaffCounterPermissions? TryResolvePermissions(
        IReadOnlyDictionary<string, StaffCounterPermissions>? permissionsByStaffName,
        string staffName)
        => permissionsByStaffName?
            .FirstOrDefault(pair => string.Equals((pair.Key ?? string.Empty).Trim(), staffName, StringComparison.Ordinal))
            .Value;
}
