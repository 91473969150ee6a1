/*
 * Chooses which bank account to show for a purchase from a list of configured rules.
 * ResolveSettings fills in default settings when none are given, normalizes their rules through
 * ProductDisplayDefaults and calls SelectRule. It then copies the chosen rule's bank name, holder
 * and number onto the settings, or blanks those fields when nothing matches. SelectRule ranks
 * enabled, non-default rules that fit the context's usage scope and customer, and otherwise falls
 * back to a default rule. The two label classes map free-text or Korean aliases to canonical keys,
 * and unknown input becomes "all", which matching treats as a wildcard.
 */
namespace ElbeDex;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

public static class BankAccountRuleUsageScopes
{
    public const string All = "all";
    public const string ProductPurchase = "product-purchase";
    public const string TimeCharge = "time-charge";

    /// <summary>
    /// Trims and lowercases invariantly before matching, so "  Product " becomes ProductPurchase;
    /// null, empty or unrecognized text becomes All.
    /// </summary>
    public static string Normalize(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "product-purchase" or "product" or "상품" or "상품구매" or "상품 구매" => ProductPurchase,
            "time-charge" or "time" or "시간" or "시간충전" or "시간 충전" => TimeCharge,
            _ => All
        };
    }

    /// <summary>
    /// Normalizes first, so any alias yields its canonical label and unknown input yields the "all"
    /// label.
    /// </summary>
    public static string ToDisplayName(string? value)
    {
        return Normalize(value) switch
        {
            ProductPurchase => "상품구매",
            TimeCharge => "시간충전",
            _ => "전체"
        };
    }
}

public static class BankAccountRuleCustomerTypes
{
    public const string All = "all";
    public const string Guest = "guest";
    public const string Member = "member";
    public const string RegularMember = "regular-member";

    /// <summary>
    /// Same scheme as the usage scopes; RegularMember later requires the customer to be both a
    /// member and a regular customer.
    /// </summary>
    public static string Normalize(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "guest" or "비회원" or "guest-user" => Guest,
            "member" or "회원" => Member,
            "regular-member" or "regular" or "단골" or "단골회원" or "단골 회원" => RegularMember,
            _ => All
        };
    }

    public static string ToDisplayName(string? value)
    {
        return Normalize(value) switch
        {
            Guest => "비회원",
            Member => "회원",
            RegularMember => "단골회원",
            _ => "전체"
        };
    }
}

public static class ProductBankAccountMatcher
{
    /// <summary>
    /// Each pattern takes the first digit run followed by its unit, with optional spaces between,
    /// so "2시간 30분" yields 2 hours and 30 minutes.
    /// </summary>
    private static readonly Regex KoreanHourPattern =
        new(@"(?<hours>\d+)\s*시간", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex KoreanMinutePattern =
        new(@"(?<minutes>\d+)\s*분", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static ProductDisplaySettingsSnapshot ResolveSettings(
        ProductDisplaySettingsSnapshot? settings,
        ProductBankAccountMatchContext? context)
    {
        var safeSettings = settings ?? ProductDisplayDefaults.CreateDefaultSettings();
        var rules = ProductDisplayDefaults.NormalizeBankAccountRules(safeSettings.BankAccountRules, safeSettings.BankName, safeSettings.BankAccountHolderName, safeSettings.BankAccountNumber);
        var selectedRule = SelectRule(rules, context);

        // With no matching rule, the settings' own top-level account fields are cleared rather
        // than shown.
        if (selectedRule == null)
        {
            return safeSettings with
            {
                BankName = string.Empty,
                BankAccountHolderName = string.Empty,
                BankAccountNumber = string.Empty,
                BankAccountRules = rules
            };
        }

        return safeSettings with
        {
            BankName = selectedRule.BankName,
            BankAccountHolderName = selectedRule.BankAccountHolderName,
            BankAccountNumber = selectedRule.BankAccountNumber,
            BankAccountRules = rules
        };
    }

    public static BankAccountRuleSnapshot? SelectRule(
        IEnumerable<BankAccountRuleSnapshot>? rules,
        ProductBankAccountMatchContext? context)
    {
        // A null context acts as a non-member with scope All, an empty grade and zero minutes.
        var safeContext = context ?? new ProductBankAccountMatchContext(false);
        var usageScope = BankAccountRuleUsageScopes.Normalize(safeContext.UsageScope);
        var membershipGrade = (safeContext.MembershipGrade ?? string.Empty).Trim();
        var totalUsageMinutes = Math.Max(0, safeContext.TotalUsageMinutes);

        // Each rule's original position is kept so that ties and the default fallback follow list
        // order.
        var orderedRules = (rules ?? Array.Empty<BankAccountRuleSnapshot>())
            .Select((rule, index) => new { rule, index })
            .ToList();

        // Ranking runs by Priority, then specificity score, then the larger minimum minutes, then
        // the earliest index. For example, with equal priority a grade rule (32) beats a
        // member-only rule (8), but a plain rule with priority 101 beats both.
        var specific = orderedRules
            .Where(item =>
                item.rule.IsEnabled &&
                !item.rule.IsDefault &&
                ProductDisplayDefaults.IsConfiguredBankAccountRule(item.rule) &&
                MatchesUsageScope(item.rule.UsageScope, usageScope) &&
                MatchesCustomer(item.rule, safeContext, membershipGrade, totalUsageMinutes))
            .OrderByDescending(item => item.rule.Priority)
            .ThenByDescending(item => ResolveSpecificity(item.rule))
            .ThenByDescending(item => item.rule.MinimumTotalUsageMinutes)
            .ThenBy(item => item.index)
            .Select(item => item.rule)
            .FirstOrDefault();

        if (specific != null)
        {
            return specific;
        }

        // The fallback ignores scope and customer, takes the first enabled, configured default
        // rule in list order, and returns null if there is none.
        return orderedRules
            .Where(item => item.rule.IsEnabled && item.rule.IsDefault &&
                           ProductDisplayDefaults.IsConfiguredBankAccountRule(item.rule))
            .OrderBy(item => item.index)
            .Select(item => item.rule)
            .FirstOrDefault();
    }

    /// <summary>
    /// Tries three forms in turn: Korean hour and minute units, a plain integer of minutes, then
    /// TimeSpan text in the invariant and then the current culture. Blank or unparseable text gives
    /// 0.
    /// </summary>
    public static int ParseTotalUsageMinutes(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var hourMatch = KoreanHourPattern.Match(text);
        var minuteMatch = KoreanMinutePattern.Match(text);
        if (hourMatch.Success || minuteMatch.Success)
        {
            // NumberStyles.None rejects signs, and a digit run too large for int fails TryParse
            // and counts as 0.
            var hours = hourMatch.Success &&
                        int.TryParse(hourMatch.Groups["hours"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedHours)
                ? parsedHours
                : 0;
            var minutes = minuteMatch.Success &&
                          int.TryParse(minuteMatch.Groups["minutes"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedMinutes)
                ? parsedMinutes
                : 0;
            // The sum is computed in long and capped at int.MaxValue; "1시간 90분" gives 60 + 90 =
            // 150.
            return (int)Math.Min(int.MaxValue, Math.Max(0, hours) * 60L + Math.Max(0, minutes));
        }

        // This check runs before TimeSpan parsing, so "90" means 90 minutes rather than 90 days;
        // "-5" clamps to 0.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var wholeMinutes))
        {
            return Math.Max(0, wholeMinutes);
        }

        if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var timeSpan) ||
            TimeSpan.TryParse(text, CultureInfo.CurrentCulture, out timeSpan))
        {
            // "1:30" parses as one hour thirty minutes and gives 90; fractional minutes are
            // floored, and zero or negative spans give 0.
            return timeSpan <= TimeSpan.Zero ? 0 : (int)Math.Min(int.MaxValue, Math.Floor(timeSpan.TotalMinutes));
        }

        return 0;
    }

    /// <summary>
    /// All on either side matches anything, so a context without a scope accepts rules of every
    /// scope.
    /// </summary>
    private static bool MatchesUsageScope(string? ruleScope, string contextScope)
    {
        var normalizedRuleScope = BankAccountRuleUsageScopes.Normalize(ruleScope);
        return normalizedRuleScope == BankAccountRuleUsageScopes.All ||
               contextScope == BankAccountRuleUsageScopes.All ||
               normalizedRuleScope == contextScope;
    }

    /// <summary>
    /// Applies three checks in order: customer type, then membership grade, then minimum usage
    /// minutes; any failure rejects the rule.
    /// </summary>
    private static bool MatchesCustomer(
        BankAccountRuleSnapshot rule,
        ProductBankAccountMatchContext context,
        string membershipGrade,
        int totalUsageMinutes)
    {
        var customerType = BankAccountRuleCustomerTypes.Normalize(rule.CustomerType);
        var customerMatches = customerType switch
        {
            BankAccountRuleCustomerTypes.Guest => !context.IsMember,
            BankAccountRuleCustomerTypes.Member => context.IsMember,
            BankAccountRuleCustomerTypes.RegularMember => context.IsMember && context.IsRegularCustomer,
            _ => true
        };
        if (!customerMatches)
        {
            return false;
        }

        var requiredGrade = (rule.MembershipGrade ?? string.Empty).Trim();
        // A rule with a grade matches only members whose trimmed grade equals it, ignoring case
        // under the current culture.
        if (!string.IsNullOrWhiteSpace(requiredGrade) &&
            (!context.IsMember || !string.Equals(requiredGrade, membershipGrade, StringComparison.CurrentCultureIgnoreCase)))
        {
            return false;
        }

        // A positive minimum can only be met by members, so guests never satisfy it.
        return rule.MinimumTotalUsageMinutes <= 0 ||
               (context.IsMember && totalUsageMinutes >= rule.MinimumTotalUsageMinutes);
    }

    /// <summary>
    /// Each weight is larger than the sum of all lower weights that can occur with it: 32 &gt;
    /// 16+4+1, 16 &gt; 4+1, 8 &gt; 4+1 and 4 &gt; 1. A rule that has a higher-ranked criterion
    /// therefore always outscores one that has only lower criteria.
    /// </summary>
    private static int ResolveSpecificity(BankAccountRuleSnapshot rule)
    {
        var score = BankAccountRuleUsageScopes.Normalize(rule.UsageScope) != BankAccountRuleUsageScopes.All ? 1 : 0;
        score += BankAccountRuleCustomerTypes.Normalize(rule.CustomerType) switch
        {
            BankAccountRuleCustomerTypes.RegularMember => 16,
            BankAccountRuleCustomerTypes.Guest or BankAccountRuleCustomerTypes.Member => 8,
            _ => 0
        };
        if (!string.IsNullOrWhiteSpace(rule.MembershipGrade))
        {
            score += 32;
        }

        if (rule.MinimumTotalUsageMinutes > 0)
        {
            score += 4;
        }

        return score;
    }
}

/// <summary>
/// By default a rule is enabled, is not the default rule, applies to every scope and customer, has
/// no grade or minimum, and has priority 100.
/// </summary>
public sealed record BankAccountRuleSnapshot(
    string RuleId,
    string RuleName,
    string BankName,
    string BankAccountHolderName,
    string BankAccountNumber,
    bool IsEnabled = true,
    bool IsDefault = false,
    string UsageScope = BankAccountRuleUsageScopes.All,
    string CustomerType = BankAccountRuleCustomerTypes.All,
    string MembershipGrade = "",
    int MinimumTotalUsageMinutes = 0,
    int Priority = 100);

/// <summary>
/// Only IsMember is required; grade and minutes affect matching only when IsMember is true.
/// </summary>
public sealed record ProductBankAccountMatchContext(
    bool IsMember,
    string MembershipGrade = "",
    int TotalUsageMinutes = 0,
    string UsageScope = BankAccountRuleUsageScopes.All,
    bool IsRegularCustomer = false);
