/*
 * Cleans up paid-game settings snapshots and merges concurrent edits to them. Normalize trims
 * text, clamps numbers to their floors, rebuilds each rule's process-name list within that rule's
 * limit, drops unnamed rules, falls back to the built-in rule set when none remain, and re-appends
 * bundle rules after removing previously generated ones. MergeEdits runs a three-way merge over
 * the latest stored snapshot, the baseline the editor loaded and the edited snapshot. It matches
 * rules by a case-insensitive key of name, process and caption, and keeps an edited value only
 * when it differs from the baseline, otherwise taking the latest one. MergeEdits always returns a
 * normalized snapshot.
 */
namespace ElbeDex;

public static class PaidGameSettingsDefaults
{
    /// <summary>
    /// Builds a new list on every call, so Normalize can append bundle rules to the returned Games
    /// without changing any shared instance. All six default rules carry the same numeric values
    /// and enabled flag, and have caption partial matching switched off.
    /// </summary>
    public static PaidGameSettingsSnapshot CreateDefaultSettings()
    {
        return new PaidGameSettingsSnapshot(
            FirstGameFreeEnabled: false,
            GlobalMaxActiveGames: 0,
            Games: new List<PaidGameRuleSnapshot>
            {
                new("VALORANT 프리미엄", "VALORANT-Win64-Shipping.exe", "VALORANT", 60, 250, 60, 250, true, "발로란트 프리미엄 좌석용", CaptionPartialMatchEnabled: false),
                new("배틀그라운드 플러스", "TslGame.exe", "PUBG: BATTLEGROUNDS", 60, 250, 60, 250, true, "서바이벌 패스 포함", CaptionPartialMatchEnabled: false),
                new("FC Online 챌린지", "fconline.exe", "FC Online", 60, 250, 60, 250, true, "랭크전 이용자용", CaptionPartialMatchEnabled: false),
                new("오버워치 부스트", "Overwatch.exe", "Overwatch 2", 60, 250, 60, 250, true, "경쟁전 대기 보조", CaptionPartialMatchEnabled: false),
                new("리그오브레전드 패스", "League of Legends.exe", "League of Legends", 60, 250, 60, 250, true, "이벤트 기간 추가과금", CaptionPartialMatchEnabled: false),
                new("메이플 프리패스", "MapleStory.exe", "메이플스토리", 60, 250, 60, 250, true, "장시간 접속 회원용", CaptionPartialMatchEnabled: false),
            });
    }

    /// <summary>
    /// Serves both as the lower bound and as the fallback for zero or negative process-name limits.
    /// </summary>
    public const int DefaultProcessNameLimit = 1;
    public const int MaxProcessNameLimit = 5;

    /// <summary>
    /// A null snapshot is replaced by the defaults before cleanup, so the result is never null.
    /// </summary>
    public static PaidGameSettingsSnapshot Normalize(PaidGameSettingsSnapshot settings)
    {
        var current = settings ?? CreateDefaultSettings();
        // Rules are normalized before filtering, so names that are only whitespace become empty
        // and are removed. Generated bundle rules are also removed here so that the AddRange below
        // does not duplicate them when Normalize runs again on its own output.
        var games = (current.Games ?? new List<PaidGameRuleSnapshot>())
            .Select(NormalizeRule)
            .Where(rule => !string.IsNullOrWhiteSpace(rule.GameName))
            .Where(rule => !PaidGameNexonPremiumPlus.IsGeneratedBundleRuleName(rule.GameName))
            .ToList();

        // This also applies when the input had rules but every one was filtered out.
        if (games.Count == 0)
        {
            games = CreateDefaultSettings().Games;
        }
        // Bundle rules are built from the already filtered list and the snapshot's enabled flag,
        // and they are appended after the regular rules.
        games.AddRange(PaidGameNexonPremiumPlus.CreateBundleRules(current.NexonPremiumPlusEnabled, games));

        // A negative GlobalMaxActiveGames becomes 0; FirstGameFreeEnabled is passed through
        // unchanged.
        return current with
        {
            FirstGameFreeEnabled = current.FirstGameFreeEnabled,
            GlobalMaxActiveGames = Math.Max(0, current.GlobalMaxActiveGames),
            Games = games,
            AutoRecommendationSettings = NormalizeAutoRecommendationSettings(current.AutoRecommendationSettings),
        };
    }

    public static PaidGameAutoRecommendationSettingsSnapshot NormalizeAutoRecommendationSettings(
        PaidGameAutoRecommendationSettingsSnapshot settings)
    {
        // A null snapshot becomes a disabled one with 60-minute units and a charge of 250, and
        // then goes through the same cleanup as any other.
        settings ??= new PaidGameAutoRecommendationSettingsSnapshot(
            IsEnabled: false,
            CompanyId: string.Empty,
            CompanyName: string.Empty,
            UnitMinutes: 60,
            ChargeAmount: 250,
            CouponBaseMinutes: 60,
            CouponDeductionAmount: 250);

        // The list takes priority over the single CompanyId field, which is used only when the
        // list is empty. Example: CompanyIds empty and CompanyId " A1 " gives ["A1"].
        var companyIds = NormalizeAutoRecommendationTextList(settings.CompanyIds, 80);
        var companyId = (settings.CompanyId ?? string.Empty).Trim();
        if (companyIds.Count == 0 && !string.IsNullOrWhiteSpace(companyId))
        {
            companyIds.Add(companyId);
        }

        // The case-insensitive Distinct keeps the first spelling of each id, and that first entry
        // becomes CompanyId below.
        companyIds = companyIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var companyNames = NormalizeAutoRecommendationTextList(settings.CompanyNames, 120);
        var companyName = (settings.CompanyName ?? string.Empty).Trim();
        if (companyNames.Count == 0 && !string.IsNullOrWhiteSpace(companyName))
        {
            companyNames.Add(companyName);
        }

        companyNames = companyNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var excludedIds = NormalizeAutoRecommendationTextList(settings.ExcludedRecommendationIds, 120)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // CompanyId and CompanyName are reset to the first list entries so that the single fields
        // and the lists stay consistent. Minutes and instance counts are floored at 1, and amounts
        // at 0.
        return settings with
        {
            CompanyId = companyIds.FirstOrDefault() ?? string.Empty,
            CompanyName = companyNames.FirstOrDefault() ?? string.Empty,
            UnitMinutes = Math.Max(1, settings.UnitMinutes),
            ChargeAmount = Math.Max(0, settings.ChargeAmount),
            CouponBaseMinutes = Math.Max(1, settings.CouponBaseMinutes),
            CouponDeductionAmount = Math.Max(0, settings.CouponDeductionAmount),
            MaxConcurrentInstances = Math.Max(1, settings.MaxConcurrentInstances),
            CompanyIds = companyIds,
            CompanyNames = companyNames,
            ExcludedRecommendationIds = excludedIds,
        };
    }

    /// <summary>
    /// Trims each entry, drops blank ones and cuts each to maxLength characters. Truncation happens
    /// before the callers run Distinct, so two 100-character ids that share their first 80
    /// characters collapse into one entry.
    /// </summary>
    private static List<string> NormalizeAutoRecommendationTextList(IEnumerable<string> values, int maxLength)
    {
        return (values ?? Array.Empty<string>())
            .Select(value => (value ?? string.Empty).Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Length > maxLength ? value[..maxLength] : value)
            .ToList();
    }
    /// <summary>
    /// Examples: 0 or -3 gives 1, 3 stays 3, and 7 is clamped to 5.
    /// </summary>
    public static int NormalizeProcessNameLimit(int value)
    {
        var normalized = value <= 0 ? DefaultProcessNameLimit : value;
        return Math.Clamp(normalized, DefaultProcessNameLimit, MaxProcessNameLimit);
    }


    /// <summary>
    /// The limit is normalized first because the process-name list is cut to it. The list is stored
    /// as newline-joined text.
    /// </summary>
    public static PaidGameRuleSnapshot NormalizeRule(PaidGameRuleSnapshot rule)
    {
        var processNameLimit = NormalizeProcessNameLimit(rule.ProcessNameLimit);
        return rule with
        {
            GameName = (rule.GameName ?? string.Empty).Trim(),
            ProcessName = NormalizeProcessNameListText(rule.ProcessName, processNameLimit),
            CaptionName = (rule.CaptionName ?? string.Empty).Trim(),
            UnitMinutes = Math.Max(1, rule.UnitMinutes),
            ChargeAmount = Math.Max(0, rule.ChargeAmount),
            CouponBaseMinutes = Math.Max(1, rule.CouponBaseMinutes),
            CouponDeductionAmount = Math.Max(0, rule.CouponDeductionAmount),
            Note = (rule.Note ?? string.Empty).Trim(),
            MaxConcurrentInstances = Math.Max(1, rule.MaxConcurrentInstances),
            AutoRecommendationId = (rule.AutoRecommendationId ?? string.Empty).Trim(),
            AutoRecommendationCompanyId = (rule.AutoRecommendationCompanyId ?? string.Empty).Trim(),
            ProcessNameLimit = processNameLimit,
        };
    }

    /// <summary>
    /// Splits on CR, LF, comma and semicolon, collapses inner whitespace, removes case-insensitive
    /// duplicates and keeps the first entries up to the limit. Example: "a.exe, A.EXE;
    /// b.exe\r\nc.exe" with limit 2 gives ["a.exe", "b.exe"].
    /// </summary>
    public static List<string> NormalizeProcessNameList(string value, int processNameLimit)
    {
        var limit = NormalizeProcessNameLimit(processNameLimit);
        return (value ?? string.Empty)
            .Split(ProcessNameSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeProcessNameText)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();
    }


    /// <summary>
    /// CR and LF are included so that the newline-joined output of NormalizeProcessNameListText
    /// splits back into the same entries when it is normalized again.
    /// </summary>
    private static readonly char[] ProcessNameSeparators = ['\r', '\n', ',', ';'];

    /// <summary>
    /// Uses the same pipeline without Take, so the count can exceed the rule's limit. That lets a
    /// caller see how many names would be dropped.
    /// </summary>
    public static int CountConfiguredProcessNames(string value)
    {
        return (value ?? string.Empty)
            .Split(ProcessNameSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeProcessNameText)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    /// <summary>
    /// An empty or null input yields an empty string.
    /// </summary>
    public static string NormalizeProcessNameListText(string value, int processNameLimit)
    {
        return string.Join(Environment.NewLine, NormalizeProcessNameList(value, processNameLimit));
    }

    /// <summary>
    /// The unit-separator character keeps ("ab", "c") distinct from ("a", "bc"). Uppercasing makes
    /// matching case-insensitive. The process text is used as stored, so reordering a rule's
    /// process names gives it a different key.
    /// </summary>
    public static string BuildRuleKey(PaidGameRuleSnapshot rule)
    {
        const char Separator = '\u001F';
        return string.Join(
            Separator,
            (rule.GameName ?? string.Empty).Trim(),
            (rule.ProcessName ?? string.Empty).Trim(),
            (rule.CaptionName ?? string.Empty).Trim()).ToUpperInvariant();
    }

    public static PaidGameSettingsSnapshot MergeEdits(PaidGameSettingsSnapshot latest, PaidGameSettingsSnapshot baseline, PaidGameSettingsSnapshot edited)
    {
        // Bundle rules are left out of the index because Normalize regenerates them. When several
        // rules share a key, only the first one is kept.
        static Dictionary<string, PaidGameRuleSnapshot> Index(PaidGameSettingsSnapshot settings)
        {
            return (settings.Games ?? new List<PaidGameRuleSnapshot>())
                .Where(rule => !PaidGameNexonPremiumPlus.IsBundleGameName(rule.GameName))
                .GroupBy(BuildRuleKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        }

        // Without both a latest and a baseline snapshot there is nothing to compare against, so
        // the edited snapshot wins wholesale.
        if (latest is null || baseline is null)
        {
            return Normalize(edited);
        }

        // All three snapshots are normalized first so that keys and field values are compared in
        // the same trimmed and clamped form.
        var normalizedLatest = Normalize(latest);
        var normalizedBaseline = Normalize(baseline);
        var normalizedEdited = Normalize(edited);
        var currentByKey = Index(normalizedLatest);
        var baselineByKey = Index(normalizedBaseline);
        var games = new List<PaidGameRuleSnapshot>();
        var mergedKeys = new HashSet<string>(StringComparer.Ordinal);

        // Rules are emitted in the edited order. mergedKeys skips later edited rules that share a
        // key.
        foreach (var editedGame in (normalizedEdited.Games ?? new List<PaidGameRuleSnapshot>()).Where(rule => !PaidGameNexonPremiumPlus.IsBundleGameName(rule.GameName)))
        {
            var key = BuildRuleKey(editedGame);
            if (!mergedKeys.Add(key))
            {
                continue;
            }

            // A field-level merge needs the rule in both the baseline and the latest snapshot. A
            // rule the editor added, or one that is missing from the latest snapshot, is taken
            // exactly as edited.
            if (baselineByKey.TryGetValue(key, out var baseGame) && currentByKey.TryGetValue(key, out var currentGame))
            {
                games.Add(MergeRuleEdits(currentGame, baseGame, editedGame));
            }
            else
            {
                games.Add(editedGame);
            }
        }

        // Adds rules that appear only in the latest snapshot, meaning they were added after the
        // baseline was loaded. A baseline rule missing from the edited list stays deleted even if
        // the latest snapshot still holds it.
        foreach (var (key, currentGame) in currentByKey)
        {
            if (!mergedKeys.Contains(key) && !baselineByKey.ContainsKey(key))
            {
                games.Add(currentGame);
                mergedKeys.Add(key);
            }
        }

        var currentAutoRecommendation = NormalizeAutoRecommendationSettings(normalizedLatest.AutoRecommendationSettings);
        var baselineAutoRecommendation = NormalizeAutoRecommendationSettings(normalizedBaseline.AutoRecommendationSettings);
        var editedAutoRecommendation = NormalizeAutoRecommendationSettings(normalizedEdited.AutoRecommendationSettings);
        // Three-way merge of excluded ids. A latest id is kept unless the editor saw it and
        // removed it, and ids the editor newly added are appended. Example: baseline {a,b}, edited
        // {b,c}, latest {a,b,d} gives [b, d, c].
        var shownExcluded = (baselineAutoRecommendation.ExcludedRecommendationIds ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var editedExcluded = (editedAutoRecommendation.ExcludedRecommendationIds ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var mergedExcluded = (currentAutoRecommendation.ExcludedRecommendationIds ?? Array.Empty<string>())
            .Where(id => editedExcluded.Contains(id) || !shownExcluded.Contains(id))
            .Concat(editedExcluded.Where(id => !shownExcluded.Contains(id)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The final Normalize regenerates bundle rules using the merged enabled flag. Company ids
        // and names come from the edited settings without a merge.
        return Normalize(normalizedEdited with
        {
            FirstGameFreeEnabled = MergeValue(normalizedLatest.FirstGameFreeEnabled, normalizedBaseline.FirstGameFreeEnabled, normalizedEdited.FirstGameFreeEnabled),
            GlobalMaxActiveGames = MergeValue(normalizedLatest.GlobalMaxActiveGames, normalizedBaseline.GlobalMaxActiveGames, normalizedEdited.GlobalMaxActiveGames),
            NexonPremiumPlusEnabled = MergeValue(normalizedLatest.NexonPremiumPlusEnabled, normalizedBaseline.NexonPremiumPlusEnabled, normalizedEdited.NexonPremiumPlusEnabled),
            Games = games,
            AutoRecommendationSettings = editedAutoRecommendation with
            {
                IsEnabled = MergeValue(currentAutoRecommendation.IsEnabled, baselineAutoRecommendation.IsEnabled, editedAutoRecommendation.IsEnabled),
                UnitMinutes = MergeValue(currentAutoRecommendation.UnitMinutes, baselineAutoRecommendation.UnitMinutes, editedAutoRecommendation.UnitMinutes),
                ChargeAmount = MergeValue(currentAutoRecommendation.ChargeAmount, baselineAutoRecommendation.ChargeAmount, editedAutoRecommendation.ChargeAmount),
                CouponBaseMinutes = MergeValue(currentAutoRecommendation.CouponBaseMinutes, baselineAutoRecommendation.CouponBaseMinutes, editedAutoRecommendation.CouponBaseMinutes),
                CouponDeductionAmount = MergeValue(currentAutoRecommendation.CouponDeductionAmount, baselineAutoRecommendation.CouponDeductionAmount, editedAutoRecommendation.CouponDeductionAmount),
                MaxConcurrentInstances = MergeValue(currentAutoRecommendation.MaxConcurrentInstances, baselineAutoRecommendation.MaxConcurrentInstances, editedAutoRecommendation.MaxConcurrentInstances),
                AllowDuplicateCharge = MergeValue(currentAutoRecommendation.AllowDuplicateCharge, baselineAutoRecommendation.AllowDuplicateCharge, editedAutoRecommendation.AllowDuplicateCharge),
                ExcludedRecommendationIds = mergedExcluded,
            },
        });
    }

    /// <summary>
    /// Fields not listed here, including the key fields GameName, ProcessName and CaptionName, come
    /// from the edited rule.
    /// </summary>
    private static PaidGameRuleSnapshot MergeRuleEdits(PaidGameRuleSnapshot current, PaidGameRuleSnapshot before, PaidGameRuleSnapshot edited)
    {
        return edited with
        {
            UnitMinutes = Merge(current.UnitMinutes, before.UnitMinutes, edited.UnitMinutes),
            ChargeAmount = Merge(current.ChargeAmount, before.ChargeAmount, edited.ChargeAmount),
            CouponBaseMinutes = Merge(current.CouponBaseMinutes, before.CouponBaseMinutes, edited.CouponBaseMinutes),
            CouponDeductionAmount = Merge(current.CouponDeductionAmount, before.CouponDeductionAmount, edited.CouponDeductionAmount),
            IsEnabled = Merge(current.IsEnabled, before.IsEnabled, edited.IsEnabled),
            Note = MergeText(current.Note, before.Note, edited.Note),
            MaxConcurrentInstances = Merge(current.MaxConcurrentInstances, before.MaxConcurrentInstances, edited.MaxConcurrentInstances),
            AllowDuplicateCharge = Merge(current.AllowDuplicateCharge, before.AllowDuplicateCharge, edited.AllowDuplicateCharge),
            AutoRecommendationId = MergeText(current.AutoRecommendationId, before.AutoRecommendationId, edited.AutoRecommendationId),
            AutoRecommendationCompanyId = MergeText(current.AutoRecommendationCompanyId, before.AutoRecommendationCompanyId, edited.AutoRecommendationCompanyId),
            ProcessNameLimit = Merge(current.ProcessNameLimit, before.ProcessNameLimit, edited.ProcessNameLimit),
            CaptionPartialMatchEnabled = Merge(current.CaptionPartialMatchEnabled, before.CaptionPartialMatchEnabled, edited.CaptionPartialMatchEnabled),
            NexonPremiumPlus = Merge(current.NexonPremiumPlus, before.NexonPremiumPlus, edited.NexonPremiumPlus),
            UsesSharedCouponRule = Merge(current.UsesSharedCouponRule, before.UsesSharedCouponRule, edited.UsesSharedCouponRule),
        };
    }

    /// <summary>
    /// Turns tabs into spaces and collapses runs of spaces. Example: "my  game\t.exe" becomes "my
    /// game .exe".
    /// </summary>
    private static string NormalizeProcessNameText(string value)
    {
        var normalized = (value ?? string.Empty).Replace('\t', ' ');
        return string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Returns the edited value when the user changed it from what they were shown, otherwise the
    /// latest value. Example: shown 60, edited 60 and latest 90 gives 90; edited 30 gives 30
    /// whatever the latest value is.
    /// </summary>
    internal static T MergeValue<T>(T current, T shownValue, T editedValue)
    {
        return !EqualityComparer<T>.Default.Equals(editedValue, shownValue) ? editedValue : current;
    }

    /// <summary>
    /// Applies the same rule as MergeValue, with the comparison written the other way round.
    /// </summary>
    internal static T Merge<T>(T currentValue, T shownValue, T editedValue)
    {
        return EqualityComparer<T>.Default.Equals(editedValue, shownValue) ? currentValue : editedValue;
    }

    /// <summary>
    /// Null and empty compare as equal, and the result is never null. Example: shown null, edited
    /// "" and latest "x" gives "x".
    /// </summary>
    internal static string MergeText(string currentValue, string shownValue, string editedValue)
    {
        return string.Equals(editedValue ?? string.Empty, shownValue ?? string.Empty, StringComparison.Ordinal)
            ? currentValue ?? string.Empty
            : editedValue ?? string.Empty;
    }
}
