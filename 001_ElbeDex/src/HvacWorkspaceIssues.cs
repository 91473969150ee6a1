/*
 * Builds the full issue list for an HVAC settings workspace by running one shared rule pass
 * (Evaluate) twice: once over the saved baseline and once over the edited draft. Issues from the
 * two runs are paired by MatchKey, which drops arguments that can change without changing what the
 * issue means. Outdoor overlaps get a second pairing by the temperature-by-seat area they cover,
 * in OutdoorOverlapOrigins. Each draft issue is then marked as shared or introduced, and each
 * baseline-only issue as resolved by apply. Live device-status issues are added first and are
 * never compared. The result is sorted with live issues ahead of all others.
 */
using System.Globalization;
using System.Text.Json;

namespace ElbeDex;

/// <summary>제어의 모든 판단 사실과 설치된 해석표를 결합해 형식화된 문제 항목 목록을 만든다.</summary>
public static class HvacWorkspaceIssues
{
    /// <summary>장치 오류. 해석표의 live.status-error.</summary>
    public const string LiveStatusError = "live.status-error";
    /// <summary>장치 오류. 해석표의 live.status-last-error.</summary>
    public const string LiveStatusLastError = "live.status-last-error";
    /// <summary>장치 오류. 해석표의 live.temperature-unavailable.</summary>
    public const string LiveTemperatureUnavailable = "live.temperature-unavailable";
    /// <summary>장치 오류. 해석표의 live.status-stale.</summary>
    public const string LiveStatusStale = "live.status-stale";
    /// <summary>장치 오류. 해석표의 live.rf-unavailable.</summary>
    public const string LiveRfUnavailable = "live.rf-unavailable";

    /// <summary>설정 범위. 해석표의 climate.disabled.</summary>
    public const string ClimateDisabled = "climate.disabled";
    /// <summary>설정 범위. 해석표의 climate.off-month.</summary>
    public const string ClimateOffMonth = "climate.off-month";
    /// <summary>설정 범위. 해석표의 climate.validate.</summary>
    public const string ClimateValidate = "climate.validate";
    /// <summary>설정 범위. 해석표의 climate.command-temperature-invalid.</summary>
    public const string ClimateCommandTemperatureInvalid = "climate.command-temperature-invalid";
    /// <summary>설정 범위. 해석표의 aux.temperature-invalid.</summary>
    public const string AuxTemperatureInvalid = "aux.temperature-invalid";
    /// <summary>설정 범위. 해석표의 aux.temperature-order.</summary>
    public const string AuxTemperatureOrder = "aux.temperature-order";
    /// <summary>설정 범위. 해석표의 aux.seat-range-invalid.</summary>
    public const string AuxSeatRangeInvalid = "aux.seat-range-invalid";
    /// <summary>설정 범위. 해석표의 climate.indoor-gap.</summary>
    public const string ClimateIndoorGap = "climate.indoor-gap";
    /// <summary>설정 범위. 해석표의 climate.indoor-overlap.</summary>
    public const string ClimateIndoorOverlap = "climate.indoor-overlap";
    /// <summary>설정 범위. 해석표의 climate.outdoor-overlap.</summary>
    public const string ClimateOutdoorOverlap = "climate.outdoor-overlap";
    /// <summary>설정 범위. 해석표의 climate.outdoor-gap.</summary>
    public const string ClimateOutdoorGap = "climate.outdoor-gap";
    /// <summary>설정 범위. 해석표의 climate.legacy-rules.</summary>
    public const string ClimateLegacyRules = "climate.legacy-rules";
    /// <summary>설정 범위. 해석표의 climate.max-units-exceed.</summary>
    public const string ClimateMaxUnitsExceed = "climate.max-units-exceed";
    /// <summary>설정 범위. 해석표의 ac.seat-linked-no-seats.</summary>
    public const string AcSeatLinkedNoSeats = "ac.seat-linked-no-seats";
    /// <summary>설정 범위. 해석표의 rf.validate.</summary>
    public const string RfValidate = "rf.validate";
    /// <summary>설정 범위. 해석표의 rf.fan-temp-no-seats.</summary>
    public const string RfFanTempNoSeats = "rf.fan-temp-no-seats";
    /// <summary>설정 범위. 해석표의 rf.no-widget.</summary>
    public const string RfNoWidget = "rf.no-widget";

    /// <summary>
    /// Argument values for the legacy-rules and temperature-unavailable issues, naming the rule
    /// mode (indoor or outdoor) and the rule shape (table or list).
    /// </summary>
    private const string LegacyIndoor = "indoor";
    private const string LegacyOutdoor = "outdoor";
    private const string LegacyTable = "table";
    private const string LegacyList = "list";
    // 최신 상태가 오래됐다고 보는 기준. 스냅샷의 판단 시각으로 잰다.
    private static readonly TimeSpan StaleEvaluationThreshold = TimeSpan.FromMinutes(3);

    /// <summary>초안과 원본의 모든 판단 사실, 현재 판단 결과, 최신 상태를 결합해 문제 항목의 전체 목록을 만든다.</summary>
    /// <param name="draft">화면이 보유한 초안·원본.</param>
    /// <param name="live">조회한 최신 상태. null이면 상태 조회 문제를 만들지 않는다.</param>
    /// <param name="nowLocal">표시 시각. 이달의 판단과 최신 상태의 경과 시간에 쓴다.</param>
    public static IReadOnlyList<HvacIssue> Compute(HvacWorkspaceDraft draft, HvacLive live, DateTime nowLocal)
    {
        // Only the draft is required; a null live snapshot just skips the status checks in
        // BuildLiveIssues.
        ArgumentNullException.ThrowIfNull(draft);
        var baseline = draft.Baseline;
        // A UTC input is converted to local time; Local or Unspecified values are used as given,
        // so the month used for the off-month check is the local month.
        var localNow = nowLocal.Kind == DateTimeKind.Utc ? nowLocal.ToLocalTime() : nowLocal;
        // ToUniversalTime treats an Unspecified value as local time, so both derived clocks
        // describe the same instant.
        var utcNow = nowLocal.ToUniversalTime();
        // A baseline without integration settings is evaluated against the default settings, so
        // device lookups still have lists to search.
        var integration = baseline.Integration ?? IotIntegrationDefaults.CreateDefaultSettings();
        var rfWidgets = baseline.SeatContext?.RfWidgets ?? Array.Empty<HvacRfWidgetInfo>();
        // Live issues are built once from the baseline and the snapshot; they are never matched
        // against the draft.
        var liveIssues = BuildLiveIssues(baseline, live, utcNow);
        // The saved set passes the baseline climate as both current and saved, so every
        // saved-versus-current test compares the baseline with itself. For example, the
        // command-temperature check can never fire here.
        var savedSet = new IssueInput(baseline.Climate, baseline.Climate, integration,
            draft.BaselineAcSeatMappings, draft.BaselineRfProfiles, rfWidgets, draft.BaselineRfWidgetSeats, localNow.Month);
        // The draft's profile list follows the baseline profiles in order; each one is swapped for
        // its edited copy when the edits hold an entry under the same normalized id.
        var draftSet = new IssueInput(draft.Climate, baseline.Climate, integration,
            draft.AcSeatMappings,
            draft.BaselineRfProfiles.Select(profile => draft.RfProfiles.TryGetValue(RfRemoteProfilePatch.NormalizeId(profile.ProfileId), out var edited) ? edited : profile).ToList(),
            rfWidgets, draft.RfWidgetSeats, localNow.Month);
        // Duplicates within one run collapse to the first issue per MatchKey, so the key sets
        // below map one-to-one onto issues.
        var savedIssues = Distinct(Evaluate(savedSet));
        var draftIssues = Distinct(Evaluate(draftSet));
        var savedKeys = savedIssues.Select(MatchKey).ToHashSet(StringComparer.Ordinal);
        var draftKeys = draftIssues.Select(MatchKey).ToHashSet(StringComparer.Ordinal);
        // crossedOut holds draft overlap keys whose areas already lie inside saved overlaps;
        // appeared holds saved overlap keys whose areas lie inside draft overlaps. Both sets stay
        // empty unless the overlap keys differ between the runs.
        var (crossedOut, appeared) = OutdoorOverlapOrigins(draft, savedIssues, draftIssues, savedKeys, draftKeys);
        // Live issues go in first and keep their own Both origin.
        var result = new List<HvacIssue>(liveIssues);
        foreach (var issue in draftIssues)
        {
            var key = MatchKey(issue);
            // An outdoor overlap at Block severity means its area is not inside any saved overlap
            // area (see EvaluateRuleCoverage), so it is marked as introduced even when a saved
            // issue has the same key.
            var committedClimateAuthorityConflict = issue.Code == ClimateOutdoorOverlap
                && issue.Severity == HvacIssueSeverity.Block;
            // Any other draft issue counts as already present if its key exists in the saved run
            // or its overlap area was matched geometrically.
            result.Add(issue with { Origin = !committedClimateAuthorityConflict && (savedKeys.Contains(key) || crossedOut.Contains(key)) ? HvacIssueOrigin.Both : HvacIssueOrigin.IntroducedByDraft });
        }
        // 원본에만 있고 초안에 없는 문제는 적용하면 해소된다.
        foreach (var issue in savedIssues)
        {
            var key = MatchKey(issue);
            // A saved issue is resolved only when neither its key nor its overlap area appears in
            // the draft; an area match through appeared keeps it off the list.
            if (!draftKeys.Contains(key) && !appeared.Contains(key))
            {
                result.Add(issue with { Origin = HvacIssueOrigin.ResolvedByApply });
            }
        }
        // Sort order: live before all else, then ascending severity value, then the page's
        // position in HvacPageKeys.All, then code and target compared ordinally so ties are
        // stable.
        return result
            .OrderBy(issue => issue.Kind == HvacIssueKind.Live ? 0 : 1)
            .ThenBy(issue => (int)issue.Severity)
            .ThenBy(issue => PageOrder(issue.Page))
            .ThenBy(issue => issue.Code, StringComparer.Ordinal)
            .ThenBy(issue => issue.Target ?? string.Empty, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>온도를 표시 못 하는 실행 상태인지 판단한다. 엔진과 대시보드가 같이 쓰는 에러를 UI도 같은 조건으로 안다.</summary>
    public static bool IsTemperatureUnavailable(IotClimateAutomationStatusSnapshot status, IotClimateAutomationSettingsSnapshot climate)
    {
        // Not unavailable when the automation is disabled, inactive, or already has a source
        // temperature; only an active run without a reading can qualify.
        if (!status.IsEnabled || !status.IsActive || status.SourceTemperatureCelsius.HasValue)
        {
            return false;
        }
        // It also needs an enabled device whose normalized role is seat-linked. A null device list
        // counts as empty and yields false.
        return (climate.Devices ?? new List<IotClimateAutomationDeviceRuleSnapshot>()).Any(device =>
            device.IsEnabled
            && IotClimateAutomationDeviceRoles.Normalize(device.Role) == "seat-linked");
    }

    /// <summary>
    /// Status issues are built only from the snapshot; the RF check at the end looks at the
    /// baseline and runs even when live is null.
    /// </summary>
    private static List<HvacIssue> BuildLiveIssues(HvacBaseline baseline, HvacLive? live, DateTime utcNow)
    {
        var issues = new List<HvacIssue>();
        // With no snapshot there is nothing to judge, so the climate checks are skipped entirely.
        if (live is not null)
        {
            var status = live.ClimateStatus;
            if (status is null)
            {
                // A missing status object is a Block on the overview page, carrying the trimmed
                // query error text (empty when none was given).
                issues.Add(new HvacIssue(LiveStatusError, HvacIssueSeverity.Block, HvacIssueKind.Live, "overview", null,
                    new[] { (live.ClimateStatusError ?? string.Empty).Trim() }, HvacIssueOrigin.Both));
            }
            else
            {
                // Missing temperature takes precedence: when it fires, the engine's LastError is
                // not reported as well.
                if (IsTemperatureUnavailable(status, baseline.Climate))
                {
                    // Any mode other than indoor-temperature after normalization is reported as
                    // outdoor.
                    var indoor = IotClimateAutomationModes.Normalize(status.Mode) == "indoor-temperature";
                    issues.Add(new HvacIssue(LiveTemperatureUnavailable, HvacIssueSeverity.Block, HvacIssueKind.Live,
                        "environment", null, new[] { indoor ? LegacyIndoor : LegacyOutdoor },
                        HvacIssueOrigin.Both));
                }
                else if (!string.IsNullOrWhiteSpace(status.LastError))
                {
                    issues.Add(new HvacIssue(LiveStatusLastError, HvacIssueSeverity.Warn, HvacIssueKind.Live, "overview", null,
                        new[] { status.LastError.Trim() }, HvacIssueOrigin.Both));
                }
                // The staleness check also runs alongside the error issues above; it needs the
                // automation enabled and a parseable timestamp, otherwise no stale issue is
                // raised.
                if (status.IsEnabled && TryParseUtc(status.LastEvaluatedAtUtc, out var evaluatedAt))
                {
                    // Example: evaluated at 10:00:00 UTC, now 10:04:30 UTC gives 4.5 minutes,
                    // above the 3-minute threshold, so the argument is floored to "4". Exactly 3
                    // minutes is not stale.
                    var stale = utcNow - evaluatedAt;
                    if (stale > StaleEvaluationThreshold)
                    {
                        issues.Add(new HvacIssue(LiveStatusStale, HvacIssueSeverity.Warn, HvacIssueKind.Live, "overview", null,
                            new[] { Number((long)Math.Floor(stale.TotalMinutes)) }, HvacIssueOrigin.Both));
                    }
                }
            }
        }
        // A null profile list means the RF profiles failed to load; the stored load error text
        // goes into the issue.
        if (baseline.RfProfiles is null)
        {
            issues.Add(new HvacIssue(LiveRfUnavailable, HvacIssueSeverity.Block, HvacIssueKind.Live, "rf", null,
                new[] { (baseline.RfLoadError ?? string.Empty).Trim() }, HvacIssueOrigin.Both));
        }
        return issues;
    }

    /// <summary>
    /// One rule pass over a single side of the comparison. The same code runs for saved and draft
    /// input so their issues can be paired by key.
    /// </summary>
    private static List<HvacIssue> Evaluate(IssueInput input)
    {
        var result = new List<HvacIssue>();
        // Most checks read the normalized copy, while the command-temperature test and setup
        // validation read the raw climate as stored.
        var climate = IotClimateAutomationDefaults.Normalize(input.Climate);

        // Invalid command temperatures block only when they compare unequal to the saved values,
        // so a configuration that was already saved this way is not flagged again.
        if (!IotClimateCommandTemperatures.IsValid(input.Climate.CommandTemperatures) && input.Climate.CommandTemperatures != input.SavedClimate.CommandTemperatures)
        {
            result.Add(new HvacIssue(ClimateCommandTemperatureInvalid, HvacIssueSeverity.Block, HvacIssueKind.Structural, "plan"));
        }
        // The off-month note is checked only while the automation is enabled; a disabled
        // automation gets just the disabled note.
        if (!climate.IsEnabled)
        {
            result.Add(Semantic(ClimateDisabled, HvacIssueSeverity.Info, "plan", null));
        }
        else if (!(climate.ActiveMonths ?? new List<int>()).Contains(input.Month))
        {
            result.Add(Semantic(ClimateOffMonth, HvacIssueSeverity.Info, "plan", null, Number(input.Month)));
        }

        // Each setup finding becomes a climate.validate issue, Block when the finding is blocking
        // and Warn otherwise. Its arguments are message, topic, target, and for aux-* topics with
        // a target, a resolved device name as well.
        foreach (var setupIssue in IotClimateAutomationSetup.Validate(input.Climate, input.Integration))
        {
            // A blank target becomes a null issue target but stays as an empty string in the
            // arguments, keeping the topic at index 1 where IsNoControlledDevice looks for it.
            var target = (setupIssue.Target ?? string.Empty).Trim();
            var topic = setupIssue.Topic ?? string.Empty;
            string[] setupArgs;
            if (target.Length > 0 && topic.StartsWith("aux-", StringComparison.Ordinal))
            {
                // 보조 장치 경고는 장치 이름으로 적는다. 해석되지 않으면 ID로 적는다.
                setupArgs = new[] { setupIssue.Message ?? string.Empty, topic, target, AuxiliaryDeviceName(input, target) };
            }
            else
            {
                setupArgs = new[] { setupIssue.Message ?? string.Empty, topic, target };
            }
            result.Add(Semantic(ClimateValidate,
                setupIssue.IsBlocking ? HvacIssueSeverity.Block : HvacIssueSeverity.Warn,
                PageForSetupIssue(setupIssue), target.Length == 0 ? null : target, setupArgs));
        }
        // Adds a no-controlled-device warning when setup validation did not raise one, no enabled,
        // non-excluded air conditioner is configured, and no enabled auxiliary rule runs on its
        // own condition.
        if (climate.IsEnabled
            && !result.Any(issue => issue.Code == ClimateValidate && IsNoControlledDevice(issue))
            && !HasControlledAirConditioner(climate, input.Integration)
            && !(climate.ConditionControlDevices ?? new List<IotClimateConditionControlDeviceSnapshot>()).Any(rule => rule.IsEnabled && rule.UseIndependentCondition))
        {
            // Arguments mirror the setup shape: empty message, topic, empty target. MatchKey drops
            // the message, so this and a validator-raised copy with an empty target produce the
            // same key.
            result.Add(Semantic(ClimateValidate, HvacIssueSeverity.Warn, "devices", null, string.Empty, "no-controlled-device", string.Empty));
        }

        // Auxiliary rule errors and rule-coverage findings are appended after the setup findings;
        // order here matters only for Distinct, which keeps the first copy.
        result.AddRange(EvaluateAuxiliaryStructure(input));
        result.AddRange(EvaluateRuleCoverage(input, climate));

        // Each automatically assigned air conditioner needs at least one mapped seat; a missing
        // entry and an empty list both raise the warning.
        foreach (var deviceId in IotClimateRuleCoverage.AutoAssignedDeviceIds(climate, input.Integration))
        {
            if (!(input.AcSeats.TryGetValue(deviceId, out var seats) && seats.Count > 0))
            {
                result.Add(Semantic(AcSeatLinkedNoSeats, HvacIssueSeverity.Warn, "devices", deviceId, ResolveDeviceName(input.Integration, deviceId)));
            }
        }
        // RF checks run per profile, and all three use the normalized profile id as target.
        foreach (var profile in input.RfProfiles)
        {
            var profileId = RfRemoteProfilePatch.NormalizeId(profile.ProfileId);
            var displayName = string.IsNullOrWhiteSpace(profile.Name) ? profileId : profile.Name.Trim();
            var automation = profile.FanTemperatureAutomation;
            var enabled = automation?.IsEnabled == true;
            // Widgets belong to a profile when their normalized profile ids match, ignoring case;
            // null widgets are skipped.
            var widgets = input.RfWidgets.Where(widget => widget is not null && string.Equals(RfRemoteProfilePatch.NormalizeId(widget.ProfileId), profileId, StringComparison.OrdinalIgnoreCase)).ToList();
            string reason;
            // The planner's reason text becomes the second argument of the Block.
            if (enabled && !RfFanTemperaturePlanner.TryValidate(profile, out reason))
            {
                result.Add(Semantic(RfValidate, HvacIssueSeverity.Block, "rf", profileId, displayName, reason));
            }
            // Seat-gated automation warns when none of the profile's widgets has a non-blank seat,
            // counting draft seat edits before each widget's stored seats.
            if (enabled && automation!.RequireOccupiedSeat && !HasAnyWidgetSeat(widgets, input.RfWidgetSeats))
            {
                result.Add(Semantic(RfFanTempNoSeats, HvacIssueSeverity.Warn, "rf", profileId, displayName));
            }
            // A profile declares seat use when some button has a signal and an occupancy condition
            // that does not normalize to manual.
            var declaresSeat = (profile.Buttons ?? new List<RfRemoteButtonSnapshot>()).Any(button => button is not null
                && !string.IsNullOrWhiteSpace(button.SignalId)
                && !string.IsNullOrWhiteSpace(button.OccupancyCondition)
                && RfSeatOccupancyConditions.Normalize(button.OccupancyCondition) != "manual");
            // Seat use or enabled automation with no widget bound to the profile gives a warning,
            // since nothing ties the profile to a seat.
            if ((declaresSeat || enabled) && widgets.Count == 0)
            {
                result.Add(Semantic(RfNoWidget, HvacIssueSeverity.Warn, "rf", profileId, displayName));
            }
        }
        return result;
    }

    /// <summary>
    /// Validates auxiliary condition rules one by one, yielding a Structural Block for each error
    /// on the auxiliary page. Rules without a device id are ignored.
    /// </summary>
    private static IEnumerable<HvacIssue> EvaluateAuxiliaryStructure(IssueInput input)
    {
        var rules = (input.Climate.ConditionControlDevices ?? new List<IotClimateConditionControlDeviceSnapshot>())
            .Where(rule => rule is not null && !string.IsNullOrWhiteSpace(rule.DeviceId)).ToList();
        // No usable rules means no work, including no normalization of the saved climate.
        if (rules.Count == 0)
        {
            yield break;
        }
        // 원본과 같은 보조 장치 규칙은 다시 판단하지 않는다.
        var untouched = new HashSet<IotClimateConditionControlDeviceSnapshot>(
            (input.SavedClimate.ConditionControlDevices ?? new List<IotClimateConditionControlDeviceSnapshot>()).Where(rule => rule is not null));
        // Saved rules are collected both as stored and after normalization, so a draft rule equal
        // to either form, under the snapshot type's own equality, is skipped.
        untouched.UnionWith((IotClimateAutomationDefaults.Normalize(input.SavedClimate).ConditionControlDevices
            ?? new List<IotClimateConditionControlDeviceSnapshot>()));
        foreach (var rule in rules)
        {
            if (untouched.Contains(rule))
            {
                continue;
            }
            foreach (var error in IotClimateConditionRuleModel.Validate(rule))
            {
                // The rule's own name is preferred; otherwise the integration name, which falls
                // back to the error's device id.
                var deviceName = FirstNotEmpty(rule.DeviceName, ResolveDeviceName(input.Integration, error.DeviceId));
                yield return new HvacIssue(error.Code, HvacIssueSeverity.Block, HvacIssueKind.Structural,
                    "auxiliary", error.DeviceId, new[] { deviceName });
            }
        }
    }

    /// <summary>
    /// Checks that the indoor or outdoor rules cover the seat or temperature range without gaps or
    /// overlaps. Findings that the saved rules already had drop from Block to Warn.
    /// </summary>
    private static IEnumerable<HvacIssue> EvaluateRuleCoverage(IssueInput input, IotClimateAutomationSettingsSnapshot climate)
    {
        if (!climate.IsEnabled)
        {
            yield break;
        }
        // Nothing is reported unless the automation is enabled and some enabled, non-excluded
        // device is an air conditioner.
        if (!HasControlledAirConditioner(climate, input.Integration))
        {
            yield break;
        }
        // In the saved run both sides are the same object, so the normalized climate is reused
        // instead of normalizing twice.
        var saved = (object)input.Climate == (object)input.SavedClimate ? climate : IotClimateAutomationDefaults.Normalize(input.SavedClimate);
        // Any mode other than indoor-temperature is checked with the outdoor rules.
        if (climate.Mode == "indoor-temperature")
        {
            var rules = climate.IndoorRules ?? new List<IotClimateIndoorRuleSnapshot>();
            var savedRules = saved.IndoorRules ?? new List<IotClimateIndoorRuleSnapshot>();
            // 빈칸과 넘침은 지점이 아니라 구간이다. 원본의 구간에 포함되면 이미 인정된 상태다.
            var savedGaps = MergeRanges(IotClimateRuleCoverage.IndoorGaps(savedRules));
            foreach (var gap in IotClimateRuleCoverage.IndoorGaps(rules))
            {
                // Covered needs the whole draft gap inside one merged saved range; partly inside
                // still blocks.
                var covered = savedGaps.Any(range => range.MinSeats <= gap.MinSeats && gap.MaxSeats <= range.MaxSeats);
                yield return Semantic(ClimateIndoorGap, covered ? HvacIssueSeverity.Warn : HvacIssueSeverity.Block, "plan", null, Number(gap.MinSeats), Number(gap.MaxSeats));
            }
            // Indoor overlaps count as already present only when the same rule-id pair overlapped
            // in the saved rules.
            foreach (var issue in OverlapIssues(ClimateIndoorOverlap, rules, IotClimateRuleCoverage.IndoorOverlaps(rules),
                savedRules, IotClimateRuleCoverage.IndoorOverlaps(savedRules), rule => rule.RuleId))
            {
                yield return issue;
            }
            // A table-shaped indoor rule set is a single note carrying the total rule count.
            if (rules.Count > 0 && IotClimateRuleShape.Indoor(rules).Kind == HvacIndoorShapeKind.Table)
            {
                yield return Semantic(ClimateLegacyRules, HvacIssueSeverity.Info, "plan", null, Number(rules.Count), LegacyIndoor, LegacyTable);
            }
            // Unit count that the automation assigned to air conditioners, compared with the most
            // units any rule asks for.
            var assignedUnits = IotClimateRuleCoverage.AutoAssignedUnitCount(climate, input.Integration);
            var fanOnly = IotClimateAirModes.Normalize(climate.PreferredAirMode, "auto") == "fanOnly";
            // Per rule: 0 when the maximum is 0 or less, the minimum in fan-only mode, and
            // otherwise the maximum. Example: fan-only rules (min 2, max 3) and (min 1, max 5)
            // request 2.
            var requestedUnits = rules.Count == 0
                ? 0
                : rules.Max(rule => rule.MaximumUnitCount <= 0 ? 0 : fanOnly ? rule.MinimumUnitCount : rule.MaximumUnitCount);
            // Raised only when units were assigned at all; MatchKey ignores these numbers, so
            // changing them keeps the same issue.
            if (assignedUnits > 0 && requestedUnits > assignedUnits)
            {
                yield return Semantic(ClimateMaxUnitsExceed, HvacIssueSeverity.Info, "plan", null, Number(requestedUnits), Number(assignedUnits));
            }
        }
        else
        {
            // Outdoor rules cover a temperature-by-seat plane, so overlaps are compared by area,
            // not by rule ids alone.
            var rules = climate.OutdoorRules ?? new List<IotClimateOutdoorRuleSnapshot>();
            var savedRules = saved.OutdoorRules ?? new List<IotClimateOutdoorRuleSnapshot>();
            var pairs = IotClimateRuleCoverage.OutdoorOverlaps(rules);
            var savedPairs = IotClimateRuleCoverage.OutdoorOverlaps(savedRules);
            // All intersection areas of saved overlapping pairs, flattened into one list that
            // serves as cover.
            var savedAreas = OutdoorOverlapAreas(savedRules, savedPairs);
            var savedOverlapAreas = savedAreas.Values.SelectMany(areas => areas).ToList();
            // Draft rectangles keyed by rule index, so each overlapping pair's intersection can be
            // built.
            var map = IotClimateRuleCoverage.OutdoorRects(rules).ToDictionary(rect => rect.Index);
            // 겹친 영역이 원본의 겹침에 포함되면 이미 인정된 것이다.
            foreach (var issue in OverlapIssues(ClimateOutdoorOverlap, rules, pairs, savedRules, savedPairs, rule => rule.RuleId,
                pair => IsCovered(Intersection(map[pair.FirstIndex], map[pair.SecondIndex]), savedOverlapAreas)))
            {
                yield return issue;
            }
            // An outdoor gap is always a Warn, whatever the saved rules had.
            if (IotClimateRuleCoverage.HasOutdoorGap(rules))
            {
                yield return Semantic(ClimateOutdoorGap, HvacIssueSeverity.Warn, "plan", null);
            }
            if (rules.Count > 0)
            {
                var shape = IotClimateRuleShape.Outdoor(rules);
                var table = shape.Kind == HvacOutdoorShapeKind.Table;
                // A table-shaped set counts every rule as legacy; otherwise only the indexes
                // reported by the shape count.
                var legacy = table ? rules.Count : shape.LegacyRuleIndexes.Count;
                if (legacy > 0)
                {
                    yield return Semantic(ClimateLegacyRules, HvacIssueSeverity.Info, "plan", null, Number(legacy), LegacyOutdoor,
                        table ? LegacyTable : LegacyList);
                }
            }
        }
    }

    /// <summary>
    /// Yields one issue per overlapping pair, targeted "first|second" with the ids put in order by
    /// PairIds. Covered pairs are Warn and uncovered ones Block.
    /// </summary>
    private static IEnumerable<HvacIssue> OverlapIssues<TRule>(string code, IReadOnlyList<TRule> rules, IReadOnlyList<HvacRulePair> pairs,
        IReadOnlyList<TRule> savedRules, IReadOnlyList<HvacRulePair> savedPairs, Func<TRule, string> idOf,
        Func<HvacRulePair, bool>? withinSavedOverlap = null)
    {
        // Saved pair keys are matched ignoring case, using ids read from the saved rules by the
        // saved pair indexes.
        var savedKeys = savedPairs.Select(pair => PairIds(savedRules, pair, idOf))
            .Select(ids => ids.First + "|" + ids.Second).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in pairs)
        {
            var ids = PairIds(rules, pair, idOf);
            var target = ids.First + "|" + ids.Second;
            // Without a callback, coverage falls back to the saved id-pair key set.
            var covered = withinSavedOverlap?.Invoke(pair) ?? savedKeys.Contains(target);
            yield return Semantic(code, covered ? HvacIssueSeverity.Warn : HvacIssueSeverity.Block, "plan", target, ids.First, ids.Second);
        }
    }

    /// <summary>
    /// Pairs outdoor overlap issues across the runs by area when their keys differ, for example
    /// after a rule is renamed or split but the overlap stays the same.
    /// </summary>
    private static (HashSet<string> CrossedOut, HashSet<string> Appeared) OutdoorOverlapOrigins(HvacWorkspaceDraft draft,
        IReadOnlyList<HvacIssue> savedIssues, IReadOnlyList<HvacIssue> draftIssues, HashSet<string> savedKeys, HashSet<string> draftKeys)
    {
        var crossedOut = new HashSet<string>(StringComparer.Ordinal);
        var appeared = new HashSet<string>(StringComparer.Ordinal);
        var savedOverlaps = savedIssues.Where(issue => issue.Code == ClimateOutdoorOverlap).ToList();
        var draftOverlaps = draftIssues.Where(issue => issue.Code == ClimateOutdoorOverlap).ToList();
        // Changed only when both runs report overlaps and at least one key exists on one side
        // alone; otherwise both sets are returned empty.
        var changed = (savedOverlaps.Count > 0 && draftOverlaps.Any(issue => !savedKeys.Contains(MatchKey(issue))))
            || (draftOverlaps.Count > 0 && savedOverlaps.Any(issue => !draftKeys.Contains(MatchKey(issue))));
        if (!changed)
        {
            return (crossedOut, appeared);
        }
        // Areas are rebuilt from each side's normalized outdoor rules, computing overlap pairs
        // afresh.
        var savedAreas = OutdoorOverlapAreas(IotClimateAutomationDefaults.Normalize(draft.Baseline.Climate).OutdoorRules ?? new List<IotClimateOutdoorRuleSnapshot>());
        var draftAreas = OutdoorOverlapAreas(IotClimateAutomationDefaults.Normalize(draft.Climate).OutdoorRules ?? new List<IotClimateOutdoorRuleSnapshot>());
        // Only areas of reported overlap issues serve as cover, so an overlap that Distinct
        // removed adds no area.
        var savedReported = savedOverlaps.SelectMany(issue => Areas(issue, savedAreas)).ToList();
        var draftReported = draftOverlaps.SelectMany(issue => Areas(issue, draftAreas)).ToList();
        foreach (var issue in draftOverlaps)
        {
            var key = MatchKey(issue);
            var areas = Areas(issue, draftAreas);
            // A new draft key counts as crossed out only when it has at least one area and every
            // area lies inside saved reported areas; an issue with no known area never matches.
            if (!savedKeys.Contains(key) && areas.Count > 0 && areas.All(area => IsCovered(area, savedReported)))
            {
                crossedOut.Add(key);
            }
        }
        foreach (var issue in savedOverlaps)
        {
            var key = MatchKey(issue);
            var areas = Areas(issue, savedAreas);
            // The mirror test: a vanished saved key counts as appeared when all its areas lie
            // inside draft reported areas.
            if (!draftKeys.Contains(key) && areas.Count > 0 && areas.All(area => IsCovered(area, draftReported)))
            {
                appeared.Add(key);
            }
        }
        return (crossedOut, appeared);
    }

    /// <summary>문제 항목의 대상 쌍에 해당하는 겹침 영역을 찾는다. 없으면 빈 목록이다.</summary>
    internal static IReadOnlyList<IotClimateRuleCoverage.OutdoorRect> Areas(HvacIssue issue, Dictionary<string, List<IotClimateRuleCoverage.OutdoorRect>> areas)
        => areas.TryGetValue(issue.Target ?? string.Empty, out var list) ? list : new List<IotClimateRuleCoverage.OutdoorRect>();

    /// <summary>
    /// Maps each "first|second" id key to the intersection rectangles of its pairs. Rules that
    /// share ids can put several rectangles under one key.
    /// </summary>
    private static Dictionary<string, List<IotClimateRuleCoverage.OutdoorRect>> OutdoorOverlapAreas(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, IReadOnlyList<HvacRulePair>? pairs = null)
    {
        var map = IotClimateRuleCoverage.OutdoorRects(rules).ToDictionary(rect => rect.Index);
        var result = new Dictionary<string, List<IotClimateRuleCoverage.OutdoorRect>>(StringComparer.Ordinal);
        // When no pairs are passed, overlaps are computed from the rules given.
        foreach (var pair in pairs ?? IotClimateRuleCoverage.OutdoorOverlaps(rules))
        {
            var ids = PairIds(rules, pair, rule => rule.RuleId);
            var key = ids.First + "|" + ids.Second;
            if (!result.TryGetValue(key, out var list))
            {
                list = new List<IotClimateRuleCoverage.OutdoorRect>();
                result[key] = list;
            }
            // Each pair adds its intersection, so one key may collect several areas, all of which
            // must be covered later.
            list.Add(Intersection(map[pair.FirstIndex], map[pair.SecondIndex]));
        }
        return result;
    }

    /// <summary>
    /// Bounds are inclusive, and index -1 marks a built area. Example: tenths 100–250 and 200–300
    /// with seats 1–4 and 3–8 give tenths 200–250 and seats 3–4.
    /// </summary>
    private static IotClimateRuleCoverage.OutdoorRect Intersection(IotClimateRuleCoverage.OutdoorRect a, IotClimateRuleCoverage.OutdoorRect b)
        => new(-1, Math.Max(a.MinTenths, b.MinTenths), Math.Min(a.MaxTenths, b.MaxTenths), Math.Max(a.MinSeats, b.MinSeats), Math.Min(a.MaxSeats, b.MaxSeats));

    /// <summary>사각형을 덮개가 완전히 가리는지 판단한다: 겹치는 한 칸이라도 빠지면 가리지 않은 것이다.</summary>
    private static bool IsCovered(IotClimateRuleCoverage.OutdoorRect area, IReadOnlyList<IotClimateRuleCoverage.OutdoorRect> cover)
    {
        // Only cover rectangles touching the area matter; with none, the area is uncovered.
        var overlapping = cover.Where(rect => rect.Intersects(area)).ToList();
        if (overlapping.Count == 0)
        {
            return false;
        }

        // 덮개 가장자리로 나뉜 각 온도 줄마다 좌석 범위가 모두 덮이는지 확인한다.
        var edges = overlapping.SelectMany(rect => new[] { rect.MinTenths, rect.MaxTenths + 1 })
            .Where(edge => edge > area.MinTenths && edge <= area.MaxTenths).Append(area.MinTenths).Append(area.MaxTenths + 1).Distinct().OrderBy(edge => edge).ToList();
        // Each band is judged from its first temperature, using the rectangles that contain it.
        for (var row = 0; row < edges.Count - 1; row++)
        {
            var start = edges[row];
            // Sweep over seats: covered is the first seat not yet covered, starting at the area's
            // lowest seat.
            var covered = area.MinSeats;
            foreach (var rect in overlapping.Where(rect => rect.MinTenths <= start && start <= rect.MaxTenths).OrderBy(rect => rect.MinSeats))
            {
                // Rectangles are sorted by first seat, so one that starts after covered leaves a
                // hole. Example: area seats 1–6 with rectangles 1–2 and 4–6 fails at seat 3.
                if (rect.MinSeats > covered)
                {
                    return false;
                }
                // Example: area seats 1–6 with rectangles 1–3 and 4–6 moves covered to 4 and then
                // 7, which passes the top seat.
                covered = Math.Max(covered, rect.MaxSeats + 1);
                if (covered > area.MaxSeats)
                {
                    break;
                }
            }
            // The band ran out of rectangles before reaching the top seat, so part of it is
            // uncovered.
            if (covered <= area.MaxSeats)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the two trimmed rule ids in a fixed order, so a pair gives the same key whichever
    /// index comes first.
    /// </summary>
    private static (string First, string Second) PairIds<TRule>(IReadOnlyList<TRule> rules, HvacRulePair pair, Func<TRule, string> idOf)
    {
        var first = (idOf(rules[pair.FirstIndex]) ?? string.Empty).Trim();
        var second = (idOf(rules[pair.SecondIndex]) ?? string.Empty).Trim();
        // Ordering ignores case first and breaks ties ordinally. Example: "b" and "A" give ("A",
        // "b"), and "a" and "A" give ("A", "a").
        var order = StringComparer.OrdinalIgnoreCase.Compare(first, second);
        if (order == 0)
        {
            order = StringComparer.Ordinal.Compare(first, second);
        }
        return order <= 0 ? (first, second) : (second, first);
    }

    /// <summary>
    /// Merges seat ranges that overlap or touch. Example: 1–3, 4–6, 9–10 give 1–6 and 9–10.
    /// </summary>
    private static List<HvacSeatRange> MergeRanges(IEnumerable<HvacSeatRange> ranges)
    {
        var result = new List<HvacSeatRange>();
        foreach (var range in ranges.OrderBy(range => range.MinSeats).ThenBy(range => range.MaxSeats))
        {
            // Touching counts as joined because ranges are inclusive: 3 and 4 leave no seat
            // between them.
            if (result.Count > 0 && range.MinSeats <= result[^1].MaxSeats + 1)
            {
                result[^1] = result[^1] with { MaxSeats = Math.Max(result[^1].MaxSeats, range.MaxSeats) };
            }
            else
            {
                result.Add(range);
            }
        }
        return result;
    }

    /// <summary>사용 중이고 제외되지 않은 제어 장치 중 에어컨 리모컨이 있는지 판단한다.</summary>
    private static bool HasControlledAirConditioner(IotClimateAutomationSettingsSnapshot climate, IotIntegrationSettingsSnapshot integration)
        => (climate.Devices ?? new List<IotClimateAutomationDeviceRuleSnapshot>()).Any(device =>
            device.IsEnabled
            && IotClimateAutomationDeviceRoles.Normalize(device.Role) != "excluded"
            && IsAirConditioner(integration, device.DeviceId));

    /// <summary>
    /// A device is an air conditioner when its placement or discovered kind normalizes to
    /// air-conditioner-remote. Ids are trimmed and compared ignoring case, and a blank id is never
    /// one.
    /// </summary>
    private static bool IsAirConditioner(IotIntegrationSettingsSnapshot integration, string? deviceId)
    {
        var id = (deviceId ?? string.Empty).Trim();
        if (id.Length == 0)
        {
            return false;
        }
        // Placements are checked first; a placement of another kind does not stop the discovery
        // check below.
        if ((integration.DevicePlacements ?? new List<IotDevicePlacementSnapshot>()).Any(placement =>
            placement is not null && string.Equals((placement.DeviceId ?? string.Empty).Trim(), id, StringComparison.OrdinalIgnoreCase)
            && IotDeviceKinds.Normalize(placement.DeviceKind) == "air-conditioner-remote"))
        {
            return true;
        }
        // Of several discovered entries with the same id, the last one decides.
        var discovered = (integration.LastDiscoveredDevices ?? new List<SmartThingsDeviceSnapshot>()).LastOrDefault(device =>
            device is not null && string.Equals((device.DeviceId ?? string.Empty).Trim(), id, StringComparison.OrdinalIgnoreCase));
        return discovered is not null && IotDeviceKinds.Normalize(discovered.Kind) == "air-conditioner-remote";
    }

    private static bool HasAnyWidgetSeat(IEnumerable<HvacRfWidgetInfo> widgets, IReadOnlyDictionary<string, IReadOnlyList<string>> widgetSeats)
    {
        foreach (var widget in widgets)
        {
            // A draft seat entry for the widget replaces its stored seats outright, even when the
            // edited list is empty.
            var seats = widgetSeats.TryGetValue((widget.WidgetId ?? string.Empty).Trim(), out var edited)
                ? edited
                : widget.SeatNumbers ?? Array.Empty<string>();
            if (seats.Any(seat => !string.IsNullOrWhiteSpace(seat)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Prefers the integration name, then the rule's own name, then the id itself.
    /// </summary>
    private static string AuxiliaryDeviceName(IssueInput input, string deviceId)
    {
        var resolved = ResolveDeviceName(input.Integration, deviceId);
        // ResolveDeviceName returns the id unchanged when it finds nothing, so a different value
        // means a real name was found.
        if (!string.Equals(resolved, deviceId, StringComparison.Ordinal))
        {
            return resolved;
        }
        var rule = (input.Climate.ConditionControlDevices ?? new List<IotClimateConditionControlDeviceSnapshot>())
            .FirstOrDefault(item => item is not null && string.Equals((item.DeviceId ?? string.Empty).Trim(), deviceId, StringComparison.OrdinalIgnoreCase));
        return FirstNotEmpty(rule?.DeviceName, deviceId);
    }

    /// <summary>
    /// Placements win over discovered devices, and a label wins over a name. A match with no usable
    /// name moves on to the next entry, and the id is returned when nothing yields a name.
    /// </summary>
    private static string ResolveDeviceName(IotIntegrationSettingsSnapshot integration, string deviceId)
    {
        foreach (var placement in integration.DevicePlacements ?? new List<IotDevicePlacementSnapshot>())
        {
            if (placement is not null && string.Equals((placement.DeviceId ?? string.Empty).Trim(), deviceId, StringComparison.OrdinalIgnoreCase))
            {
                var name = FirstNotEmpty(placement.DeviceLabel, placement.DeviceName);
                if (name.Length > 0)
                {
                    return name;
                }
            }
        }
        foreach (var device in integration.LastDiscoveredDevices ?? new List<SmartThingsDeviceSnapshot>())
        {
            if (device is not null && string.Equals((device.DeviceId ?? string.Empty).Trim(), deviceId, StringComparison.OrdinalIgnoreCase))
            {
                var name = FirstNotEmpty(device.Label, device.Name);
                if (name.Length > 0)
                {
                    return name;
                }
            }
        }
        return deviceId;
    }

    /// <summary>
    /// Known topics map to fixed pages; any other topic falls back to the page for its section
    /// label.
    /// </summary>
    private static string PageForSetupIssue(IotClimateSetupIssue issue)
        => issue.Topic switch
        {
            "months" or "target-range" or "target-order" => "plan",
            "sensor-missing" or "sensor-unknown" or "weather-missing" => "environment",
            "aux-temperature" or "aux-dual-role" or "aux-seats" or "aux-disconnected" => "auxiliary",
            "no-controlled-device" => "devices",
            _ => PageForSetupSection(issue.Section),
        };

    /// <summary>
    /// Section labels are matched after trimming; unknown or null labels go to the plan page.
    /// </summary>
    private static string PageForSetupSection(string section)
        => (section ?? string.Empty).Trim() switch
        {
            "온도 기준" => "environment",
            "제어 장치" => "devices",
            "환기·보조 장치" => "auxiliary",
            _ => "plan",
        };

    /// <summary>
    /// A page's sort rank is its position in HvacPageKeys.All; unknown pages sort last.
    /// </summary>
    private static int PageOrder(string page)
    {
        for (var index = 0; index < HvacPageKeys.All.Count; index++)
        {
            if (string.Equals(HvacPageKeys.All[index], page, StringComparison.Ordinal))
            {
                return index;
            }
        }
        return int.MaxValue;
    }

    /// <summary>
    /// Helper for Semantic-kind issues; arguments are passed straight through to the issue.
    /// </summary>
    private static HvacIssue Semantic(string code, HvacIssueSeverity severity, string page, string? target, params string[] args)
        => new(code, severity, HvacIssueKind.Semantic, page, target, args);

    /// <summary>두 목록에서 같은 문제인지 비교하는 열쇠.</summary>
    private static string MatchKey(HvacIssue issue)
    {
        // Key format is code, target and arguments joined by the unit-separator character, with a
        // null target as empty.
        var args = issue.Args ?? Array.Empty<string>();
        // For legacy-rules the leading count is dropped, so a changed count still matches. For
        // no-controlled-device the message is dropped, so the synthetic and validator-raised forms
        // can match.
        if (issue.Code == ClimateLegacyRules || (issue.Code == ClimateValidate && IsNoControlledDevice(issue)))
        {
            args = args.Skip(1).ToArray();
        }
        else if (issue.Code == ClimateMaxUnitsExceed)
        {
            // All arguments are dropped for the unit-count note, so only code and target identify
            // it.
            args = Array.Empty<string>();
        }
        return string.Join('\u001f', new[] { issue.Code, issue.Target ?? string.Empty }.Concat(args));
    }

    /// <summary>
    /// Identifies the no-controlled-device finding by its topic in the second argument.
    /// </summary>
    private static bool IsNoControlledDevice(HvacIssue issue)
        => issue.Args is { Count: >= 2 } args && args[1] == "no-controlled-device";

    /// <summary>
    /// Keeps the first issue for each key and drops later ones in input order.
    /// </summary>
    private static List<HvacIssue> Distinct(IEnumerable<HvacIssue> issues)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return issues.Where(issue => seen.Add(MatchKey(issue))).ToList();
    }

    /// <summary>
    /// Parses with the invariant culture; text without an offset is taken as UTC, and text with an
    /// offset is converted to UTC.
    /// </summary>
    private static bool TryParseUtc(string? value, out DateTime utc)
    {
        if (!string.IsNullOrWhiteSpace(value)
            && DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            utc = parsed;
            return true;
        }
        utc = default;
        return false;
    }

    /// <summary>비어 있지 않은 첫 값을 돌려준다. 없으면 빈 문자열이다.</summary>
    private static string FirstNotEmpty(params string?[] values)
        => values.Select(value => (value ?? string.Empty).Trim()).FirstOrDefault(value => value.Length > 0) ?? string.Empty;

    /// <summary>개수와 시간을 표시할 때 문화권의 구분 표기를 쓰지 않는다.</summary>
    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// One side of the comparison. SavedClimate is always the baseline climate, and Month is the
    /// local month used for the off-month check.
    /// </summary>
    private sealed record IssueInput(
        IotClimateAutomationSettingsSnapshot Climate,
        IotClimateAutomationSettingsSnapshot SavedClimate,
        IotIntegrationSettingsSnapshot Integration,
        IReadOnlyDictionary<string, IReadOnlyList<string>> AcSeats,
        IReadOnlyList<RfRemoteProfileSnapshot> RfProfiles,
        IReadOnlyList<HvacRfWidgetInfo> RfWidgets,
        IReadOnlyDictionary<string, IReadOnlyList<string>> RfWidgetSeats,
        int Month);
}
