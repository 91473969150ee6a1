/*
 * Applies bundle billing, in which only the running member game with the highest per-minute rate
 * is charged. Generated bundle rule names are the bundle name plus a space and a game name.
 * IsBundleGameName recognizes both the bare and the generated form, so bundle rules never count as
 * members. BuildBundleMarkerEntry feeds IsBundleMember into ResolveChargedIndex and turns the
 * winner into an escaped "name,1" entry, or null when no member runs. CreateBundleRules derives
 * one generated rule per game, and MergeForSave fills unset bundle flags from the previously saved
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// 넥슨 프리미엄+ 묶음 과금 규칙.
/// 차감 기준은 항상 "실행 중인 넥슨 프리미엄+ 게임 중 분당 단가가 가장 높은 1개" 하나다.
/// </summary>
public static class PaidGameNexonPremiumPlus
{
    public const int MaxActiveGames = 4;
    public const string BundleGameName = "넥슨+";

    public static string BuildBundleRuleName(string chargedGameName)
    {
        // Input is trimmed, so null or whitespace yields the bare bundle name; for example " A "
        // becomes the bundle name, a space and "A".
        var charged = (chargedGameName ?? string.Empty).Trim();
        return charged.Length == 0 ? BundleGameName : "넥슨+ " + charged;
    }

    public static bool IsBundleGameName(string gameName)
    {
        var name = (gameName ?? string.Empty).Trim();
        return string.Equals(name, BundleGameName, StringComparison.OrdinalIgnoreCase)
            || IsGeneratedBundleRuleName(name);
    }

    public static bool IsGeneratedBundleRuleName(string gameName)
    {
        var name = (gameName ?? string.Empty).Trim();
        // The prefix includes the trailing space, and the input is trimmed first, so the bare
        // bundle name never matches here; IsBundleGameName catches it with its exact comparison
        // instead.
        return name.StartsWith("넥슨+ ", StringComparison.OrdinalIgnoreCase);
    }

    public static string BuildBundleMarkerEntry(
        PaidGameSettingsSnapshot settings,
        IReadOnlyList<PaidGameRuleSnapshot> runningRules)
    {
        var chargedIndex = ResolveChargedIndex(
            runningRules,
            rule => IsBundleMember(settings, rule),
            rule => rule.GameName,
            rule => rule.CouponBaseMinutes,
            rule => rule.CouponDeductionAmount);
        if (chargedIndex < 0)
        {
            return null;
        }
        var chargedGameName = runningRules[chargedIndex].GameName;
        // Escaping encodes any comma in the game name, so the ",1" separator stays unambiguous.
        return Uri.EscapeDataString(BuildBundleRuleName(chargedGameName)) + ",1";
    }

    public static bool IsBundleMember(PaidGameSettingsSnapshot settings, PaidGameRuleSnapshot rule)
    {
        // A null settings flag or a null rule flag counts as off. Rules whose names are bundle
        // names are excluded, so generated rules can never be charged as members.
        return settings is not null
            && settings.NexonPremiumPlusEnabled == true
            && rule is not null
            && rule.IsEnabled
            && rule.NexonPremiumPlus == true
            && !IsBundleGameName(rule.GameName);
    }

    // 기존 게임 규칙에서 넥슨+ 규칙을 자동 생성한다.
    public static IReadOnlyList<PaidGameRuleSnapshot> CreateBundleRules(
        bool? enabled,
        IReadOnlyList<PaidGameRuleSnapshot> games)
    {
        // Games with blank names and existing bundle rules are skipped. Base minutes and amount
        // are clamped to at least 1, so a 0 in the source rule becomes 1 in the generated rule.
        return games
            .Where(rule => !string.IsNullOrWhiteSpace(rule.GameName) && !IsBundleGameName(rule.GameName))
            .Select(rule => new PaidGameRuleSnapshot(
                BuildBundleRuleName(rule.GameName),
                string.Empty,
                string.Empty,
                Math.Max(1, rule.CouponBaseMinutes),
                Math.Max(1, rule.CouponDeductionAmount),
                Math.Max(1, rule.CouponBaseMinutes),
                Math.Max(1, rule.CouponDeductionAmount),
                true,
                "넥슨 프리미엄+ 묶음 과금 (자동 생성)",
                1,
                false,
                "",
                "",
                1,
                false,
                false,
                null))
            .ToList();
    }

    // 저장 직전에 기존 규칙의 넥슨+ 설정을 보존한다.
    public static PaidGameSettingsSnapshot MergeForSave(
        PaidGameSettingsSnapshot incoming,
        PaidGameSettingsSnapshot existing)
    {
        if (existing is null)
        {
            return incoming;
        }
        var games = (incoming.Games ?? new List<PaidGameRuleSnapshot>())
            .Select(rule =>
            {
                // When both flags are explicitly set, including to false, the incoming rule is
                // kept untouched.
                if (rule.NexonPremiumPlus.HasValue && rule.UsesSharedCouponRule.HasValue)
                {
                    return rule;
                }
                // The first saved rule whose trimmed game, process and caption names match
                // case-insensitively supplies the fallback values.
                var previous = (existing.Games ?? new List<PaidGameRuleSnapshot>()).FirstOrDefault(candidate =>
                    string.Equals((candidate.GameName ?? string.Empty).Trim(), (rule.GameName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals((candidate.ProcessName ?? string.Empty).Trim(), (rule.ProcessName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals((candidate.CaptionName ?? string.Empty).Trim(), (rule.CaptionName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
                // Only null flags are filled from the previous rule, so an explicit false from the
                // incoming settings is never overwritten.
                return previous is null
                    ? rule
                    : rule with
                    {
                        NexonPremiumPlus = rule.NexonPremiumPlus ?? previous.NexonPremiumPlus,
                        UsesSharedCouponRule = rule.UsesSharedCouponRule ?? previous.UsesSharedCouponRule
                    };
            })
            .ToList();
        // The global switch follows the same rule: an incoming null keeps the saved value.
        return incoming with
        {
            Games = games,
            NexonPremiumPlusEnabled = incoming.NexonPremiumPlusEnabled ?? existing.NexonPremiumPlusEnabled
        };
    }

    /// <summary>
    /// 차감 대상인 게임의 인덱스를 반환한다.
    ///  - 우선순위: 묶음 대상 중 분당 단가가 가장 높은 게임 1개.
    ///  - 단가가 같으면 게임명(대소문자 무시 서수 비교) 오름차순으로 결정해 결과가 항상 같도록 한다.
    ///  - 묶음 대상이 하나도 없으면 -1을 반환.
    /// </summary>
    public static int ResolveChargedIndex<T>(
        IReadOnlyList<T> activeGames,
        Func<T, bool> isBundleMember,
        Func<T, string> gameName,
        Func<T, int> couponBaseMinutes,
        Func<T, int> couponDeductionAmount)
    {
        var chargedIndex = -1;
        for (var index = 0; index < activeGames.Count; index++)
        {
            var game = activeGames[index];
            if (!isBundleMember(game))
            {
                continue;
            }
            if (chargedIndex < 0)
            {
                chargedIndex = index;
                continue;
            }
            var current = activeGames[chargedIndex];
            var comparison = CompareRatePerMinute(
                couponDeductionAmount(game), couponBaseMinutes(game),
                couponDeductionAmount(current), couponBaseMinutes(current));
            // Ties on rate go to the case-insensitive ordinal smaller name, so the result does not
            // depend on list order. For example, 100 per 10 min and 200 per 20 min are both 10 per
            // minute, so the name decides. When the names are also equal, the earlier index stays.
            if (comparison > 0 || (comparison == 0
                && string.Compare(gameName(game), gameName(current), StringComparison.OrdinalIgnoreCase) < 0))
            {
                chargedIndex = index;
            }
        }
        return chargedIndex;
    }

    // 단가(원/분)를 정수 교차곱으로 비교한다(부동소수점 사용 안 함).
    private static int CompareRatePerMinute(int leftAmount, int leftBaseMinutes, int rightAmount, int rightBaseMinutes)
    {
        // Cross-multiplying compares a/b with c/d without division. For 300 per 60 min against 100
        // per 30 min, left = 300*30 = 9000 and right = 100*60 = 6000, so the first rate is higher.
        // Using long keeps the product from overflowing int. Negative amounts count as 0, and base
        // minutes below 1 count as 1.
        var left = (long)Math.Max(0, leftAmount) * Math.Max(1, rightBaseMinutes);
        var right = (long)Math.Max(0, rightAmount) * Math.Max(1, leftBaseMinutes);
        return left.CompareTo(right);
    }
}
