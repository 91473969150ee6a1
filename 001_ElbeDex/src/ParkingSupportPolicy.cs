/*
 * Picks the service minutes granted for a parking usage from a set of threshold rules, with an
 * optional cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public static class ParkingSupportPolicy
{
    /// <summary>실제 주차 사용 분(분 단위)에 대해 적용할 서비스 분을 구한다.</summary>
    public static int ResolveSupportMinutes(
        IEnumerable<ParkingSupportRuleSnapshot> rules,
        int usageMinutes,
        int maxSupportMinutes = 0)
    {
        if (usageMinutes < 0)
        {
            return 0;
        }

        var normalized = ParkingSettingsDefaults.NormalizeSupportRules(rules);
        var supportMinutes = 0;
        // Starting at -1 lets a rule at 0 minutes match. The rule with the highest threshold not
        // above the usage wins, so with rules 0→30 and 60→60, usage 45 yields 30; no match yields
        // 0.
        var bestThreshold = -1;
        foreach (var rule in normalized)
        {
            if (rule.MinimumUsageMinutes <= usageMinutes && rule.MinimumUsageMinutes > bestThreshold)
            {
                bestThreshold = rule.MinimumUsageMinutes;
                supportMinutes = rule.SupportMinutes;
            }
        }

        // A cap of zero or less means the result is not capped.
        if (maxSupportMinutes <= 0)
        {
            return supportMinutes;
        }

        return Math.Min(supportMinutes, maxSupportMinutes);
    }
}
