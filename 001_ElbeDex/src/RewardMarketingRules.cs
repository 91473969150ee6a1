/*
 * Validates, normalizes and queries a reward-marketing settings document held as a mutable
 * JsonObject with campaigns, a mileage policy, safety limits, cost, logs and observations.
 * PrepareSettings is the save path: it checks the caller's revision against the stored one,
 * rebuilds each incoming campaign, carries server-owned fields over from the stored campaign with
 * the same id, and returns a new document whose revision is one higher, without writing to the
 * stored object. Condition signatures decide when a campaign counts as unchanged, which keeps its
 * activation time and lets it skip number checks. Evaluation helpers read the same state and take
 * calendar days and hours at UTC+9 through Korean. ChangeLog and RenameMemberDocument edit the
 * passed state in place and bump its revision.
 */
using System.Text.Json.Nodes;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

public static class RewardMarketingRules
{
    /// <summary>
    /// Any missing key, non-object node or null node yields the fallback; a present value of any
    /// JSON kind is returned as its ToString text.
    /// </summary>
    public static string Text(JsonNode? node, string key, string fallback = "") => node?[key]?.ToString() ?? fallback;
    /// <summary>
    /// Accepts either a JSON integer or a string holding an invariant-culture integer, so 7 and "7"
    /// both give 7; a fractional or non-numeric value gives the fallback.
    /// </summary>
    public static int Number(JsonNode? node, string key, int fallback = 0) => node?[key] is JsonValue value && value.TryGetValue(out int number) ? number : int.TryParse(node?[key]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : fallback;
    /// <summary>
    /// A JSON boolean is used directly, otherwise the text is parsed with bool.TryParse, so "true"
    /// and "True" work and anything else gives the fallback.
    /// </summary>
    public static bool Flag(JsonNode? node, string key, bool fallback = false) => node?[key] is JsonValue value && value.TryGetValue(out bool flag) ? flag : bool.TryParse(node?[key]?.ToString(), out flag) ? flag : fallback;
    /// <summary>
    /// Derives a stable 32-character lowercase hex id from the first 16 bytes of the SHA-256 digest
    /// of the UTF-8 text, so equal inputs always give equal ids.
    /// </summary>
    public static string Id(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..32];
    /// <summary>
    /// Unparseable or empty text returns DateTime.MinValue, which callers treat as "no time
    /// recorded"; parsed values keep their kind and are converted to UTC.
    /// </summary>
    public static DateTime Utc(string? value) => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date) ? date.ToUniversalTime() : DateTime.MinValue;
    /// <summary>
    /// Shifts a UTC instant nine hours forward and marks it Unspecified, so reading Date, Hour or
    /// DayOfWeek gives the UTC+9 wall clock used for every day, week and month boundary here.
    /// </summary>
    public static DateTime Korean(DateTime utc) => DateTime.SpecifyKind(utc.ToUniversalTime().AddHours(9), DateTimeKind.Unspecified);
    /// <summary>
    /// A missing or non-array key gives a new detached empty array, so writes to that result are
    /// not stored in the node.
    /// </summary>
    public static JsonArray Array(JsonNode? node, string key) => node?[key] as JsonArray ?? new();
    /// <summary>
    /// Accrual is on when the base rate is positive or any grade bonus parses as a positive
    /// integer; for example rate 0 with grade {"VIP":"3"} still counts as accruing.
    /// </summary>
    public static bool HasRewardMarketingAccrual(JsonNode? policy)
    {
        if (Number(policy, "rate") > 0) return true;
        return policy?["grade"] as JsonObject is { } grades && grades.Any(grade => int.TryParse(grade.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0);
    }

    /// <summary>
    /// Default document for a new store: revision 0, no campaigns, logs or observations, accrual
    /// off (rate 0, no grades), and both push consent and night block already on.
    /// </summary>
    public static JsonObject CreateState() => new()
    {
        ["revision"] = 0,
        ["campaigns"] = new JsonArray(), ["logs"] = new JsonArray(), ["observations"] = new JsonArray(),
        ["policy"] = new JsonObject { ["rate"] = 0, ["base"] = "pay", ["grade"] = new JsonObject(), ["minUse"] = 0, ["unit"] = 1, ["exchange"] = false, ["appExchange"] = false, ["exPoint"] = 1000, ["exMin"] = 60, ["expire"] = 12, ["notifyExpire"] = false },
        ["safety"] = new JsonObject { ["dailyTime"] = 180, ["dailyMile"] = 5000, ["overlap"] = "max", ["certOnly"] = true, ["multiAcc"] = true, ["bigApprove"] = true, ["bigMin"] = 180, ["pushConsent"] = true, ["nightBlock"] = true },
        ["cost"] = new JsonObject { ["hour"] = 1000 }
    };
    /// <summary>
    /// Feature table returned to callers; PrepareSettings only consults its triggers object to
    /// reject unknown trigger types, and policy.unit is reported false because PrepareSettings
    /// allows it only at 1.
    /// </summary>
    public static JsonObject Capabilities() => new() { ["triggers"] = new JsonObject { ["signup"] = true, ["birthday"] = true, ["attendance"] = true, ["playtime"] = true, ["dormant"] = true, ["visit"] = true, ["purchase"] = true, ["charge"] = true, ["stamp"] = true, ["game_win"] = true, ["app_install"] = true, ["referral"] = true }, ["rewards"] = new JsonObject { ["time"] = true, ["mileage"] = true, ["product-mileage"] = true, ["product"] = true, ["coupon"] = true }, ["stampProductSelection"] = true, ["channels"] = new JsonObject { ["client"] = true, ["push"] = true, ["banner"] = true, ["list"] = true, ["app"] = true }, ["safety"] = new JsonObject { ["dailyTime"] = true, ["dailyMile"] = true, ["overlap"] = true, ["certOnly"] = true, ["multiAcc"] = true, ["bigApprove"] = true, ["bigMin"] = true, ["pushConsent"] = true, ["nightBlock"] = true }, ["policy"] = new JsonObject { ["rate"] = true, ["base"] = true, ["grade"] = true, ["minUse"] = true, ["unit"] = false, ["exchange"] = true, ["appExchange"] = true, ["exPoint"] = true, ["exMin"] = true, ["expire"] = true, ["notifyExpire"] = true }, ["notes"] = new JsonArray("자동 지급은 DB 서버 정본을 최대 30초 간격으로 확인합니다. 활성화 이전 기록은 소급 지급하지 않습니다.", "앱 보상은 인증된 엔플PC방 앱의 최초 매장 연동을 확인합니다. 추천은 가입 7일 이내 본인인증 신규 회원이 최초 앱 연동에서 등록하며 본인·동일 연락처·반복 참여는 제외합니다.", "할인쿠폰은 실제 상품 주문에 한 장을 적용합니다. 지급 완료 푸시는 연결된 앱의 수신 동의와 08~21시 발송 규칙을 항상 확인합니다.", "마일리지는 1P=1원이며 기본 적립은 기존 상품별 보너스와 별도로 누적됩니다. 자동 시간교환은 일반 마일리지만 사용하며 상품마일리지는 제외합니다.", "캠페인 게시는 선택한 채널·기간·대상에만 적용하며, 소멸 예정 알림은 실제 잔여 적립분의 30일 이내 소멸을 안내합니다.", "방문·세그먼트·월 이용시간은 리워드 기능 활성화 이후 서버가 관측한 좌석 세션을 기준으로 합니다.") };

    /// <summary>
    /// Rebuilds the reward list from scratch so that only type, amount and pct (plus product fields
    /// for product rewards) survive; any other keys a client sent are dropped.
    /// </summary>
    public static JsonArray NormalizeRewards(JsonArray? requested, bool allowPercent = false)
    {
        // Both a null list and an empty or over-long list are rejected; valid counts are 1 through
        // 8.
        if (requested is null || requested.Count is < 1 or > 8) throw new ArgumentException("보상을 1~8개 지정해 주세요.");
        var result = new JsonArray();
        foreach (var request in requested)
        {
            if (request is not JsonObject item) throw new ArgumentException("보상 형식이 올바르지 않습니다.");
            var type = Text(item, "type"); var amount = Number(item, "amount"); var pct = Flag(item, "pct");
            if (type is not ("time" or "mileage" or "product-mileage" or "product" or "coupon")) throw new ArgumentException("이용시간·마일리지·상품마일리지·상품 교환권·할인쿠폰만 지급할 수 있습니다.");
            // Caps depend on type: time up to 43,200, product up to 100, every other type up to
            // 1,000,000; zero and negative amounts are always rejected.
            if (amount <= 0 || amount > (type == "time" ? 43200 : type == "product" ? 100 : 1_000_000)) throw new ArgumentException("보상 수량이 허용 범위를 벗어났습니다.");
            // A percentage is allowed on a coupon, or on mileage and product-mileage only when
            // allowPercent is set (purchase and charge campaigns); in every case it must be at
            // most 100. For example pct mileage 5 in a signup campaign throws.
            if (pct && (amount > 100 || type != "coupon" && (!allowPercent || type is not ("mileage" or "product-mileage")))) throw new ArgumentException("할인쿠폰은 1~100%를 지정할 수 있습니다. 결제액 비율 적립은 구매·충전 캠페인에서만 사용할 수 있습니다.");
            var reward = new JsonObject { ["type"] = type, ["amount"] = amount, ["pct"] = pct };
            if (type == "product")
            {
                // Product rewards keep a display name of at most 120 characters and an identifier
                // that must still be non-empty after normalization.
                reward["product"] = InputSecurity.NormalizePlainText(Text(item, "product"), 120, false);
                reward["productId"] = InputSecurity.NormalizeIdentifier(Text(item, "productId"), 100);
                if (Text(reward, "productId").Length == 0) throw new ArgumentException("실제 등록된 지급 상품을 다시 선택해 주세요.");
            }
            result.Add(reward);
        }
        return result;
    }

    /// <summary>
    /// Returns a new document; incoming supplies the editable parts, stored supplies the baseline
    /// and server-owned fields, and nowUtc stamps any activation that happens in this save.
    /// </summary>
    public static JsonObject PrepareSettings(JsonObject incoming, JsonObject stored, DateTime nowUtc)
    {
        // Optimistic concurrency: a missing incoming revision reads as -1 and can never equal a
        // stored revision, which starts at 0, so a client must echo the revision it loaded.
        if (Number(incoming, "revision", -1) != Number(stored, "revision")) throw new RewardMarketingConflictException("다른 카운터 또는 자동 지급이 변경되었습니다. 새로고침 후 다시 저장해 주세요.");
        var next = (JsonObject)stored.DeepClone();
        // The campaign list is rebuilt only from incoming, so a stored campaign left out of
        // incoming is removed from the result.
        var campaigns = new JsonArray();
        // Ids are compared case-insensitively after normalization, so "A1" and "a1" in one save
        // count as a duplicate.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var incomingCampaigns = Array(incoming, "campaigns");
        if (incomingCampaigns.Count > 200) throw new ArgumentException("캠페인은 최대 200개까지 저장할 수 있습니다.");
        foreach (var node in incomingCampaigns)
        {
            if (node is not JsonObject source) throw new ArgumentException("캠페인 형식이 올바르지 않습니다.");
            var c = (JsonObject)source.DeepClone();
            var id = InputSecurity.NormalizeIdentifier(Text(c, "id"));
            if (id.Length == 0 || !ids.Add(id)) throw new ArgumentException("캠페인 번호가 비어 있거나 중복되었습니다.");
            c["id"] = id;
            c["name"] = InputSecurity.NormalizePlainText(Text(c, "name"), 120, false);
            if (Text(c, "name").Length == 0) throw new ArgumentException("캠페인 이름을 입력해 주세요.");
            var type = Text(c["trigger"], "type");
            if (!Flag(Capabilities()["triggers"], type)) throw new ArgumentException("지원하는 캠페인 조건을 선택해 주세요.");
            // The earlier version is matched by the exact normalized id; a new id has no previous
            // and starts with fresh stats and activation.
            var previous = Array(stored, "campaigns").FirstOrDefault(x => Text(x, "id") == id);
            var conditionsUnchanged = previous is not null && CampaignConditionSignature(previous) == CampaignConditionSignature(c);
            // A stored campaign whose conditions are unchanged and which is not being switched
            // from off to on keeps its earlier validation, so it can be renamed or turned off even
            // if its numbers no longer pass the current rules.
            var preserveStaleHold = conditionsUnchanged && (Flag(previous, "on") || !Flag(c, "on"));
            // Attendance triggers are normalized when the hold does not apply, or when the numbers
            // are valid anyway, so a held but still-valid campaign also gets its mode and days
            // rewritten in canonical form.
            if (type == "attendance" && (!preserveStaleHold || HasValidCampaignNumbers(c)))
            {
                if (c["trigger"] is not JsonObject trigger) throw new ArgumentException("출석 조건을 확인해 주세요.");
                var mode = Text(trigger, "mode", "streak");
                if (mode is not ("streak" or "monthly")) throw new ArgumentException("출석 기준은 연속 출석 또는 월간 개근으로 선택해 주세요.");
                trigger["mode"] = mode;
                // Monthly attendance drops any days value and forces the limit to once a month,
                // overriding what the client sent; streak requires a whole number from 1 to 90.
                if (mode == "monthly") { trigger.Remove("days"); c["limit"] = "month"; }
                else { var days = Number(trigger, "days", -1); if (days is < 1 or > 90) throw new ArgumentException("연속 출석은 1~90일의 정수로 입력해 주세요."); trigger["days"] = days; }
            }
            // Held campaigns skip this check; others must pass every per-trigger range, the
            // minimum play time and the budget rules.
            if (!preserveStaleHold) ValidateCampaignNumbers(c, type);
            // The simulation rate defaults to 50 and is clamped rather than rejected, so 140 is
            // stored as 100 and -5 as 0.
            c["sim"] = new JsonObject { ["rate"] = Math.Clamp(Number(c["sim"], "rate", 50), 0, 100) };
            // Rewards are normalized even for held campaigns, and percentage mileage is allowed
            // only for purchase and charge triggers.
            c["rewards"] = NormalizeRewards(c["rewards"] as JsonArray, type is "purchase" or "charge");
            if (Text(c, "limit") is not ("once" or "day" or "week" or "month" or "none")) throw new ArgumentException("지급 주기를 확인해 주세요.");
            if (Text(c, "delivery") is not ("auto" or "approve")) throw new ArgumentException("지급 방식을 확인해 주세요.");
            var customMessage = Text(c["notify"], "msg").Trim();
            // Line breaks are the only control characters allowed, and the 600-character limit
            // applies after trimming.
            if (customMessage.Length > 600 || customMessage.Any(ch => char.IsControl(ch) && ch is not ('\n' or '\r'))) throw new ArgumentException("보상 알림은 제어 문자 없이 600자 이내로 입력해 주세요.");
            // notify and channels are rebuilt with only their known flags, so any extra client
            // keys are discarded.
            c["notify"] = new JsonObject { ["client"] = Flag(c["notify"], "client"), ["push"] = Flag(c["notify"], "push"), ["msg"] = customMessage };
            c["channels"] = new JsonObject { ["banner"] = Flag(c["channels"], "banner"), ["list"] = Flag(c["channels"], "list"), ["app"] = Flag(c["channels"], "app") };
            if (type == "game_win" && Text(c["trigger"], "game") is not ("리그오브레전드" or "발로란트" or "배틀그라운드")) throw new ArgumentException("게임 승리 자동 보상은 리그오브레전드·발로란트·배틀그라운드만 지원합니다.");
            if (Flag(c["hours"], "on") && (!TimeOnly.TryParse(Text(c["hours"], "from"), out _) || !TimeOnly.TryParse(Text(c["hours"], "to"), out _))) throw new ArgumentException("캠페인 시간을 확인해 주세요.");
            // When the period is not always-on, both dates must parse and the end may equal the
            // start but not come before it; a missing always flag counts as always-on.
            if (!Flag(c["period"], "always", true) && (!DateOnly.TryParse(Text(c["period"], "start"), out var startAt) || !DateOnly.TryParse(Text(c["period"], "end"), out var endAt) || endAt < startAt)) throw new ArgumentException("캠페인 시작·종료일을 확인해 주세요.");
            // Activation is restamped when the campaign is on and is new, was previously off, or
            // had its conditions changed; turning a running campaign off and on in two saves
            // therefore moves its activation time.
            var newlyActivated = Flag(c, "on") && (previous is null || !Flag(previous, "on") || !conditionsUnchanged);
            c["activatedAtUtc"] = newlyActivated ? nowUtc.ToString("O") : previous?["activatedAtUtc"]?.DeepClone();
            // These fields are server-owned: whatever the client sent is replaced by the stored
            // campaign's copy, or by empty defaults for a new campaign, and perf is never
            // persisted.
            c["knownMemberIds"] = previous?["knownMemberIds"]?.DeepClone() ?? new JsonArray();
            c["lastVisitsAtActivation"] = previous?["lastVisitsAtActivation"]?.DeepClone();
            c["stats"] = previous?["stats"]?.DeepClone() ?? new JsonObject { ["count"] = 0, ["members"] = 0, ["used"] = 0 };
            c.Remove("perf");
            campaigns.Add(c);
        }
        next["campaigns"] = campaigns;
        // Each section present as an object replaces the stored one wholesale; an absent section
        // keeps the stored copy.
        foreach (var key in new[] { "policy", "safety", "cost" })
            if (incoming[key] is JsonObject value) next[key] = value.DeepClone();
        var policyNode = next["policy"];
        // If appExchange is present it must be a real JSON boolean; a string such as "true" is
        // rejected here even though Flag would accept it.
        if (policyNode is JsonObject incomingPolicy && incomingPolicy.TryGetPropertyValue("appExchange", out var appExchange) && (appExchange is not JsonValue appValue || !appValue.TryGetValue<bool>(out _))) throw new ArgumentException("손님 앱 시간 교환 설정을 확인해 주세요.");
        policyNode["appExchange"] = Flag(policyNode, "appExchange");
        // These RequireInteger calls validate only; their results are discarded, so the stored
        // values stay as sent. A missing key passes because RequireInteger then returns its
        // fallback.
        RequireInteger(policyNode, "rate", 0, 0, 100, "기본 적립률은 0~100%의 정수로 입력해 주세요.");
        RequireInteger(policyNode, "expire", 0, 0, 120, "마일리지 유효기간은 0~120개월의 정수로 입력해 주세요.");
        RequireInteger(policyNode, "minUse", 0, 0, 1_000_000, "최소 사용 마일리지는 0~1,000,000P의 정수로 입력해 주세요.");
        RequireInteger(policyNode, "exPoint", 1000, 0, int.MaxValue, "교환 마일리지는 0 이상의 정수로 입력해 주세요.");
        RequireInteger(policyNode, "exMin", 60, 0, int.MaxValue, "교환 이용시간은 0 이상의 정수로 입력해 주세요.");
        // Minimum and maximum are both 1, so unit may be absent or exactly 1 and nothing else.
        RequireInteger(policyNode, "unit", 1, 1, 1, "1P 사용가치는 1원입니다.");
        // With automatic exchange on, the looser zero-allowed checks above are tightened: points
        // must be at least 1 and minutes 1 to 43,200.
        if (Flag(policyNode, "exchange"))
        {
            RequireInteger(policyNode, "exPoint", 1000, 1, int.MaxValue, "자동 교환 마일리지는 1P 이상의 정수로 입력해 주세요.");
            RequireInteger(policyNode, "exMin", 60, 1, 43200, "자동 교환 이용시간은 1~43,200분의 정수로 입력해 주세요.");
        }
        if (Text(policyNode, "base", "pay") is not ("pay" or "all")) throw new ArgumentException("마일리지 적립 기준은 상품 결제만 또는 상품 결제 + 시간 충전으로 선택해 주세요.");
        var grades = policyNode is JsonObject p && p["grade"] is JsonObject g ? g : new JsonObject();
        foreach (var value in grades.Select(kv => kv.Value))
            if (!int.TryParse(value?.ToString(), out var grade) || grade is < 0 or > 100) throw new ArgumentException("등급별 추가 적립률은 0~100%로 입력해 주세요.");
        // True only for the first save under accrual version 0 when the base rate is zero but a
        // grade bonus turns accrual on; the version is set to 1 below, so later saves never take
        // this path.
        var enablesAccrual = Number(policyNode, "rate") == 0 && HasRewardMarketingAccrual(policyNode) && Number(stored, "policyAccrualVersion") < 1;
        // The accrual start is restamped to now when accrual is on and it was just enabled, was
        // off before, had no readable timestamp, or its accrual signature changed; otherwise the
        // stored timestamp, or its absence, is kept. Exchange and expiry-notice edits do not
        // restamp because the signature ignores them.
        next["policyActivatedAtUtc"] = HasRewardMarketingAccrual(policyNode) && (enablesAccrual || !HasRewardMarketingAccrual(stored["policy"]) || Utc(Text(stored, "policyActivatedAtUtc")) == DateTime.MinValue || RewardMarketingAccrualSignature(policyNode) != RewardMarketingAccrualSignature(stored["policy"])) ? nowUtc.ToString("O") : stored["policyActivatedAtUtc"]?.DeepClone();
        next["policyAccrualVersion"] = 1;
        var safety = next["safety"];
        // Customer consent and night-sending blocks are fixed server delivery invariants,
        // not merchant controls that a stale editor or direct API client can disable.
        safety["pushConsent"] = true;
        safety["nightBlock"] = true;
        // A zero daily limit is allowed and ValidateDailyLimits treats it as no limit.
        RequireInteger(safety, "dailyTime", 0, 0, int.MaxValue, "하루 최대 이용시간은 0 이상의 정수로 입력해 주세요.");
        RequireInteger(safety, "dailyMile", 0, 0, int.MaxValue, "하루 최대 마일리지는 0 이상의 정수로 입력해 주세요.");
        RequireInteger(safety, "bigMin", 180, 1, int.MaxValue, "큰 보상 기준은 1 이상의 정수로 입력해 주세요.");
        if (Text(safety, "overlap", "max") is not ("max" or "all")) throw new ArgumentException("안전장치의 지급 한도를 확인해 주세요.");
        RequireInteger(next["cost"], "hour", 1000, 0, 1_000_000, "시간당 비용은 0~1,000,000원의 정수로 입력해 주세요.");
        // checked makes a revision at int.MaxValue throw OverflowException instead of wrapping to
        // a negative number.
        next["revision"] = checked(Number(stored, "revision") + 1);
        return next;
    }

    /// <summary>
    /// Missing parent or key returns the fallback without error; a key that is present must be a
    /// JsonValue whose text is an invariant integer within the inclusive range. An explicit JSON
    /// null is present but not a JsonValue, so it throws.
    /// </summary>
    private static int RequireInteger(JsonNode? parent, string key, int fallback, int minimum, int maximum, string message)
    {
        if (parent is not JsonObject node || !node.TryGetPropertyValue(key, out var raw)) return fallback;
        if (raw is not JsonValue || !int.TryParse(raw.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < minimum || value > maximum) throw new ArgumentException(message);
        return value;
    }
    /// <summary>
    /// Throws ArgumentException on the first out-of-range number; trigger types without a case
    /// here, such as signup or birthday, only get the anti and budget checks.
    /// </summary>
    private static void ValidateCampaignNumbers(JsonObject campaign, string trigger)
    {
        var node = campaign["trigger"];
        switch (trigger)
        {
            case "purchase": case "charge": RequireInteger(node, "min", 0, 0, int.MaxValue, "최소 결제 금액은 0~2,147,483,647원의 정수로 입력해 주세요."); break;
            case "game_win": RequireInteger(node, "wins", 1, 1, int.MaxValue, "지급 조건의 횟수·기간은 1~2,147,483,647의 정수로 입력해 주세요."); break;
            case "dormant": RequireInteger(node, "days", 30, 1, int.MaxValue, "지급 조건의 횟수·기간은 1~2,147,483,647의 정수로 입력해 주세요."); break;
            case "playtime": RequireInteger(node, "hours", 30, 1, int.MaxValue, "지급 조건의 횟수·기간은 1~2,147,483,647의 정수로 입력해 주세요."); break;
            case "stamp":
            {
                RequireInteger(node, "count", 5, 1, int.MaxValue, "지급 조건의 횟수·기간은 1~2,147,483,647의 정수로 입력해 주세요.");
                var scope = StampScope(node); if (scope is not ("category" or "product")) throw new ArgumentException("스탬프 대상은 상품 분류 또는 특정 상품으로 선택해 주세요.");
                // A product-scoped stamp needs a productId already in normalized form, so an id
                // that normalization would change is rejected rather than rewritten.
                if (scope == "product") { var productId = Text(node, "productId"); if (productId.Length == 0 || productId != InputSecurity.NormalizeIdentifier(productId)) throw new ArgumentException("스탬프를 적립할 실제 상품을 다시 선택해 주세요."); }
                break;
            }
            case "visit": RequireInteger(node, "within", 7, 1, int.MaxValue, "지급 조건의 횟수·기간은 1~2,147,483,647의 정수로 입력해 주세요."); RequireInteger(node, "count", 3, 1, int.MaxValue, "지급 조건의 횟수·기간은 1~2,147,483,647의 정수로 입력해 주세요."); break;
            case "referral": RequireInteger(node, "count", 1, 1, 100_000, "친구 추천 목표는 1~100,000명의 정수로 입력해 주세요."); break;
            case "attendance":
                var mode = Text(node, "mode", "streak"); if (mode is not ("streak" or "monthly")) throw new ArgumentException("출석 기준을 확인해 주세요."); if (mode == "streak") RequireInteger(node, "days", 7, 1, 90, "연속 출석은 1~90일의 정수로 입력해 주세요."); break;
        }
        RequireInteger(campaign["anti"], "minPlay", 20, 0, int.MaxValue, "최소 플레이 시간은 0~2,147,483,647분의 정수로 입력해 주세요.");
        if (Flag(campaign["budget"], "on"))
        {
            // RequireInteger passes a missing amount by returning its fallback, so the Number
            // check on the next line is what rejects a budget that is on but has no amount.
            RequireInteger(campaign["budget"], "amount", 0, 1, int.MaxValue, "예산 한도는 1~2,147,483,647의 정수로 입력해 주세요.");
            if (Number(campaign["budget"], "amount") <= 0 || Text(campaign["budget"], "unit") is not ("시간" or "P" or "개")) throw new ArgumentException("예산 한도와 단위(시간·P·개)를 확인해 주세요.");
        }
    }
    /// <summary>
    /// Wraps ValidateCampaignNumbers as a boolean; IsCampaignOpen uses it so a held campaign whose
    /// numbers fail the current rules never opens.
    /// </summary>
    public static bool HasValidCampaignNumbers(JsonNode? campaign)
    {
        if (campaign is not JsonObject value) return false;
        try { ValidateCampaignNumbers(value, Text(value["trigger"], "type")); return true; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// An explicit scope wins; otherwise a non-empty productId implies product scope and anything
    /// else implies category scope.
    /// </summary>
    public static string StampScope(JsonNode? conditions) => Text(conditions, "scope", Text(conditions, "productId").Length > 0 ? "product" : "category");
    /// <summary>
    /// Checks product-scoped stamp campaigns against the catalog and throws if the chosen product
    /// is missing or not on sale, except for unchanged campaigns that PrepareSettings would also
    /// hold.
    /// </summary>
    public static void ValidateStampProductCatalog(JsonObject incoming, JsonObject stored, ProductCatalogSnapshot catalog)
    {
        foreach (var campaign in Array(incoming, "campaigns").OfType<JsonObject>())
        {
            if (Text(campaign["trigger"], "type") != "stamp" || StampScope(campaign["trigger"]) != "product") continue;
            // An unchanged stored stamp keeps its hold; editing its condition or turning
            // it on still requires a sale-enabled product.
            var previous = Array(stored, "campaigns").FirstOrDefault(c => Text(c, "id") == Text(campaign, "id"));
            // Same hold rule as preserveStaleHold in PrepareSettings: conditions unchanged and not
            // being switched from off to on.
            if (previous is not null && CampaignConditionSignature(previous) == CampaignConditionSignature(campaign) && (Flag(previous, "on") || !Flag(campaign, "on"))) continue;
            if (!catalog.Products.Any(p => p.ProductId == Text(campaign["trigger"], "productId") && p.IsSaleEnabled)) throw new ArgumentException("스탬프 대상 상품이 삭제되었거나 판매 중지되었습니다. 판매 중인 상품을 다시 선택해 주세요.");
        }
    }
    /// <summary>
    /// Builds a comparison string from condition fields only, so name, on, notify, channels, sim
    /// and server-owned fields never make a campaign count as changed.
    /// </summary>
    private static string CampaignConditionSignature(JsonNode campaign)
    {
        var identity = new JsonObject();
        // DeepClone keeps the rewrites below from reaching the campaign that was passed in.
        foreach (var key in new[] { "trigger", "rewards", "target", "grades", "seg", "limit", "budget", "period", "hours", "delivery", "anti" }) identity[key] = campaign[key]?.DeepClone();
        if (Text(identity["trigger"], "type") == "stamp" && identity["trigger"] is JsonObject stamp)
        {
            // Stamp triggers are compared in canonical form: the display name is dropped and the
            // field of the unused scope removed. For example stored {productId:"p1",
            // product:"Cola"} and incoming {scope:"product", productId:"p1"} give the same
            // signature.
            var scope = StampScope(stamp); stamp["scope"] = scope; stamp.Remove("product");
            if (scope == "product") stamp.Remove("cat");
            else if (scope == "category") { stamp.Remove("productId"); if (!stamp.ContainsKey("cat")) stamp["cat"] = "전체 상품"; }
        }
        if (Text(identity["trigger"], "type") == "attendance" && identity["trigger"] is JsonObject attendance)
        {
            var mode = Text(attendance, "mode", "streak"); var normalized = new JsonObject { ["type"] = "attendance", ["mode"] = mode };
            // Attendance is rebuilt from type, mode and days only; valid days become an integer,
            // so "7" and 7 match, while monthly mode ignores days entirely.
            if (mode != "monthly" && attendance.TryGetPropertyValue("days", out var days)) normalized["days"] = int.TryParse(days?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value is >= 1 and <= 90 ? value : days?.DeepClone();
            identity["trigger"] = normalized;
        }
        // Keys are sorted before serializing, so the same fields in a different order give the
        // same signature.
        return CanonicalConditionNode(identity)!.ToJsonString();
    }
    /// <summary>
    /// Accrual identity is the policy without its exchange and expiry-notice keys, so only
    /// accrual-related edits change it.
    /// </summary>
    private static string RewardMarketingAccrualSignature(JsonNode? policy)
    {
        var accrual = policy is JsonObject source ? (JsonObject)source.DeepClone() : new JsonObject();
        foreach (var key in new[] { "exchange", "appExchange", "exPoint", "exMin", "notifyExpire" }) accrual.Remove(key);
        return CanonicalConditionNode(accrual)!.ToJsonString();
    }
    /// <summary>
    /// Objects are rebuilt with keys in ordinal order at every depth; arrays keep their element
    /// order; leaf values are deep-cloned so the result shares no nodes with its input.
    /// </summary>
    private static JsonNode? CanonicalConditionNode(JsonNode? node) => node switch
    {
        JsonObject obj => new JsonObject(obj.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => new KeyValuePair<string, JsonNode?>(pair.Key, CanonicalConditionNode(pair.Value)))),
        JsonArray arr => new JsonArray(arr.Select(CanonicalConditionNode).ToArray()),
        _ => node?.DeepClone()
    };
    public static string AttendanceMode(JsonNode? campaign) => Text(campaign?["trigger"], "mode", "streak");
    /// <summary>
    /// Gives the attendance period key at UTC+9: a month such as "yyyy-MM" for monthly mode,
    /// otherwise a single day.
    /// </summary>
    public static string AttendanceBucket(JsonNode? campaign, DateTime atUtc)
    {
        var local = Korean(atUtc);
        return local.ToString(AttendanceMode(campaign) == "monthly" ? "yyyy-MM" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
    public static string LimitBucket(string limit, DateTime atUtc)
    {
        var local = Korean(atUtc); var date = local.Date;
        // Week keys are the Monday of the UTC+9 week: ((int)DayOfWeek + 6) % 7 counts days since
        // Monday, so Sunday (0) steps back 6 days and Wednesday (3) steps back 2. "none" and
        // unknown limits give an empty key.
        return limit switch { "once" => "once", "day" => date.ToString("yyyy-MM-dd"), "week" => date.AddDays(-(((int)date.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd"), "month" => date.ToString("yyyy-MM"), _ => "" };
    }
    /// <summary>
    /// Throws when granting these rewards would push the member past either daily cap on the
    /// current UTC+9 day; exceptLogId keeps a log that is being re-evaluated from counting against
    /// itself.
    /// </summary>
    public static void ValidateDailyLimits(JsonObject state, string memberId, JsonArray rewards, DateTime nowUtc, string exceptLogId = "")
    {
        var safety = state["safety"];
        var requestedTime = rewards.Sum(x => Text(x, "type") == "time" ? Number(x, "amount") : 0L);
        // App time exchanges count toward the time cap only when they carry an idempotency key,
        // belong to this member and a member who was not deleted, and fall on the same UTC+9 day.
        requestedTime += Array(state, "mileageExchanges").Where(e => string.Equals(Text(e, "memberId"), memberId, StringComparison.OrdinalIgnoreCase) && Text(e, "appIdempotencyKey").Length > 0 && !Flag(e, "memberDeleted") && Korean(Utc(Text(e, "at"))).Date == Korean(nowUtc).Date).Sum(e => (long)Number(e, "minutes"));
        var requestedMileage = rewards.Sum(x => Text(x, "type") is "mileage" or "product-mileage" ? Number(x, "amount") : 0L);
        // Done and waiting logs both count, policy-accrual logs never do, and each log is dated by
        // EffectiveLogAt.
        foreach (var log in Array(state, "logs").Where(log => Text(log, "cid") != "policy" && Text(log, "id") != exceptLogId && string.Equals(Text(log, "memberId"), memberId, StringComparison.OrdinalIgnoreCase) && Text(log, "status") is "done" or "wait" && Korean(EffectiveLogAt(log)).Date == Korean(nowUtc).Date))
        {
            requestedTime += Array(log, "rw").Sum(x => Text(x, "type") == "time" ? Number(x, "amount") : 0L);
            requestedMileage += Array(log, "rw").Sum(x => Text(x, "type") is "mileage" or "product-mileage" ? Number(x, "amount") : 0L);
        }
        // A limit of 0 disables that cap. Sums are kept as long so large amounts cannot overflow.
        // For example dailyTime 180, a done log of 120 and a request of 90 give 210 and throw.
        if (Number(safety, "dailyTime") > 0 && requestedTime > Number(safety, "dailyTime") || Number(safety, "dailyMile") > 0 && requestedMileage > Number(safety, "dailyMile")) throw new ArgumentException("회원별 하루 지급 한도를 초과합니다. 대기 중인 지급도 한도에 포함됩니다.");
    }

    /// <summary>
    /// Counts the minutes of seat usage inside the window, counting overlapping sessions once.
    /// </summary>
    public static double UsageMinutes(IEnumerable<JsonNode> observations, DateTime fromUtc, DateTime untilUtc)
    {
        // Observations are picked by their "at" time, each session runs from startedAtUtc to
        // usageEndedAtUtc (or "at") clipped to the window, and sessions with no start or no
        // positive length are dropped before sorting by start.
        var intervals = observations.Where(o => Text(o, "type") == "usage" && Utc(Text(o, "at")) >= fromUtc && Utc(Text(o, "at")) <= untilUtc).Select(o => { var start = Utc(Text(o, "startedAtUtc")); var end = Utc(Text(o, "usageEndedAtUtc", Text(o, "at"))); return start == DateTime.MinValue || end <= start ? (Start: DateTime.MinValue, End: DateTime.MinValue) : (Start: start < fromUtc ? fromUtc : start, End: end > untilUtc ? untilUtc : end); }).Where(x => x.End > x.Start).OrderBy(x => x.Start).ThenBy(x => x.End).ToArray();
        // The starting span is MinValue to MinValue, so it adds zero when the first real interval
        // closes it.
        long totalTicks = 0; var currentStart = DateTime.MinValue; var currentEnd = DateTime.MinValue;
        foreach (var interval in intervals)
        {
            // A gap closes the current merged span and adds it; a touching or overlapping interval
            // only extends the end. For example 10:00–11:00 and 10:30–12:00 merge into 120
            // minutes, not 150.
            if (interval.Start > currentEnd) { totalTicks += currentEnd.Ticks - currentStart.Ticks; currentStart = interval.Start; currentEnd = interval.End; }
            else if (interval.End > currentEnd) currentEnd = interval.End;
        }
        // Adds the last open span and converts ticks to fractional minutes.
        return (totalTicks + currentEnd.Ticks - currentStart.Ticks) / (double)TimeSpan.TicksPerMinute;
    }

    /// <summary>
    /// A campaign is open only when it is on, passes the current number rules, is inside its
    /// inclusive UTC+9 date period and, if hours are on, inside its time window on a listed
    /// weekday.
    /// </summary>
    public static bool IsCampaignOpen(JsonNode? campaign, DateTime nowUtc)
    {
        if (!Flag(campaign, "on") || !HasValidCampaignNumbers(campaign)) return false;
        var local = Korean(nowUtc);
        if (!Flag(campaign["period"], "always", true) && (!DateOnly.TryParse(Text(campaign["period"], "start"), out var startDate) || !DateOnly.TryParse(Text(campaign["period"], "end"), out var endDate) || DateOnly.FromDateTime(local) < startDate || DateOnly.FromDateTime(local) > endDate)) return false;
        if (Flag(campaign["hours"], "on"))
        {
            if (!TimeOnly.TryParse(Text(campaign["hours"], "from"), out var from) || !TimeOnly.TryParse(Text(campaign["hours"], "to"), out var to)) return false;
            var now = local.Hour * 60 + local.Minute; var start = from.Hour * 60 + from.Minute; var end = to.Hour * 60 + to.Minute;
            // Times are compared in whole minutes. A window with start after end crosses midnight
            // and is open when now is at or after the start or at or before the end; both ends are
            // inclusive.
            if (start <= end ? now < start || now > end : now < start && now > end) return false;
            // After midnight in an overnight window the weekday of the previous day applies, so a
            // 22:00–02:00 window at 01:00 on Tuesday checks Monday (1).
            var scheduledDay = start > end && now <= end ? local.AddDays(-1) : local;
            // Days are matched as the text of DayOfWeek numbers, 0 for Sunday; a missing or empty
            // days list keeps the campaign closed.
            if (!Array(campaign["hours"], "days").Any(d => d?.ToString() == ((int)scheduledDay.DayOfWeek).ToString())) return false;
        }
        return true;
    }
    /// <summary>
    /// Allowed moves are wait to done or rej and done to back; repeating a final operation (done
    /// plus approve, rej plus reject, back plus revoke) returns the same status so retries are
    /// harmless. Every other pair throws a conflict.
    /// </summary>
    public static string NextLogStatus(string current, string operation) => (current, operation) switch { ("wait", "approve") => "done", ("wait", "reject") => "rej", ("done", "revoke") => "back", ("done", "approve") => "done", ("rej", "reject") => "rej", ("back", "revoke") => "back", _ => throw new RewardMarketingConflictException("현재 상태에서 요청한 처리를 할 수 없습니다.") };
    /// <summary>
    /// Done logs are dated by their effective time when present, falling back to their creation
    /// time.
    /// </summary>
    /// <summary>
    /// Changes one log by an operator's request: "reject" closes a waiting log and "retract" takes
    /// back a granted one (the revoke transition). The result says whether the caller must recall
    /// what the log credited; a repeated request changes nothing.
    /// </summary>
    public static JsonObject ChangeLog(JsonObject state, string operation, string id, DateTime nowUtc)
    {
        var log = Array(state, "logs").OfType<JsonObject>().FirstOrDefault(item => Text(item, "id") == id)
            ?? throw new ArgumentException("지급 내역을 찾을 수 없습니다.");
        var current = Text(log, "status");
        // NextLogStatus runs before the operation check, so an illegal state pair and an
        // unsupported operation such as approve both end in the same conflict exception.
        var transition = operation == "retract" ? "revoke" : operation;
        var next = NextLogStatus(current, transition);
        if (transition is not ("reject" or "revoke"))
            throw new RewardMarketingConflictException("현재 상태에서 요청한 처리를 할 수 없습니다.");
        // A repeated request leaves the log, the deliveries and the revision as they are.
        var changed = next != current;
        if (changed)
        {
            log["status"] = next;
            log["changedAtUtc"] = nowUtc.ToString("O");
            // Only rejection cancels pending deliveries for the log; a revoke leaves recalling
            // what was granted to the caller through needsMileageRecall.
            if (transition == "reject") RewardMarketingDelivery.CancelForLog(state, id, nowUtc);
            state["revision"] = checked(Number(state, "revision") + 1);
        }
        return new JsonObject { ["status"] = next, ["changed"] = changed, ["needsMileageRecall"] = changed && transition == "revoke" };
    }

    /// <summary>The change result as returned to the caller: the log id and operation with the outcome.</summary>
    public static JsonObject NormalizeLogChangeResult(string operation, string id, JsonObject result) => new()
    {
        ["id"] = id,
        ["operation"] = operation,
        ["status"] = Text(result, "status"),
        ["changed"] = Flag(result, "changed"),
        ["needsMileageRecall"] = Flag(result, "needsMileageRecall")
    };

    /// <summary>
    /// Non-done logs are always dated by "at", and a log with no readable time gives MinValue,
    /// which never falls on the current day in ValidateDailyLimits.
    /// </summary>
    public static DateTime EffectiveLogAt(JsonNode log) => Utc(Text(log, "status") == "done" ? Text(log, "effectiveAtUtc", Text(log, "at")) : Text(log, "at"));
    /// <summary>
    /// A log is tied to a source either as its main source or as one of the contributing sources.
    /// </summary>
    public static bool IsRewardMarketingLogLinkedToSource(JsonNode log, string sourceId) => Text(log, "sourceId") == sourceId || Array(log, "contributingSourceIds").Any(id => id?.ToString() == sourceId);
    /// <summary>
    /// The recovery source defaults to the main source when no separate one is recorded.
    /// </summary>
    public static string RewardMarketingRecoverySource(JsonNode log) => Text(log, "recoverySourceId", Text(log, "sourceId"));
    /// <summary>
    /// Convenience overload that creates and disposes a comparer for a single merge.
    /// </summary>
    public static JsonObject MergeRewardMarketingObservation(JsonObject observation, JsonObject? previous)
    {
        using var comparer = new ObservationJsonComparer();
        return MergeRewardMarketingObservation(observation, previous, comparer);
    }
    /// <summary>
    /// Mutates and returns observation; previous is the stored record with the same identity, or
    /// null for a first submission.
    /// </summary>
    public static JsonObject MergeRewardMarketingObservation(JsonObject observation, JsonObject? previous, ObservationJsonComparer comparer)
    {
        // Client-posted reward results are discarded.
        observation.Remove("rewardEvaluated");
        // A first submission keeps nothing from the server, so it will be evaluated for rewards.
        if (previous is null) return observation;
        // Same-PC verification is sticky: once the stored record has it, a resubmission cannot
        // clear it.
        if (Flag(previous, "samePcVerified")) observation["samePcVerified"] = true;
        // A purchase whose earlier record lacked the basket is compared without its products.
        var globalPurchase = Text(observation, "type") == "purchase" && !previous.ContainsKey("products");
        // The earlier reward result is carried over only when the payload is byte-identical apart
        // from rewardEvaluated, so an identical resubmission is not evaluated again while any
        // change is.
        if (comparer.PayloadEquals(previous, observation, globalPurchase) && previous.ContainsKey("rewardEvaluated")) observation["rewardEvaluated"] = previous["rewardEvaluated"]?.DeepClone();
        return observation;
    }
    /// <summary>
    /// A member can receive grants only while login is allowed and no deletion has been requested.
    /// </summary>
    public static bool IsGrantEligible(MemberProfileSnapshot member) => !member.IsLoginBlocked && string.IsNullOrWhiteSpace(member.DeletionRequestedAtUtc);
    public static int CampaignObservationAmount(JsonNode campaign, JsonNode observation)
    {
        // Purchases in a specific category count only the matching basket amounts; the default
        // all-products category, and every other type, uses the whole amount. For example a basket
        // with 3,000 in drinks and 5,000 in food gives 3,000 for a drinks campaign.
        var category = Text(campaign["trigger"], "cat", "전체 상품");
        return Text(observation, "type") == "purchase" && category != "전체 상품" ? Array(observation, "categories").Where(c => Text(c, "cat") == category).Sum(c => Number(c, "amount")) : Number(observation, "amount");
    }
    /// <summary>
    /// Time can be revoked only from an untouched coupon: exactly the granted minutes remain, none
    /// used, voided or partly consumed, and the payment not canceled.
    /// </summary>
    public static bool CanRevokeTime(TimeCouponSnapshot? coupon, int amount) => coupon is not null && coupon.RemainingMinutes == amount && coupon.UsedMinutes == 0 && coupon.RemainingSecondsRemainder == 0 && coupon.VoidedMinutes == 0 && !coupon.IsPaymentCanceled;
    /// <summary>
    /// A product voucher matches an order line only when the granted payout is for the same member,
    /// product and quantity and the line and order are free and prepaid.
    /// </summary>
    public static bool VoucherMatchesOrder(MarketingRewardPayoutSnapshot payout, ProductOrderRecordSnapshot order, ProductOrderLineSnapshot line) => payout is not null && payout.Status == "granted" && payout.RewardType == "product" && payout.MemberId == order.OrderedByMemberId && payout.ProductId == line.ProductId && line.Quantity == payout.Quantity && line.UnitPrice == 0 && order.TotalAmount == 0 && order.IsPrepaid;

    /// <summary>
    /// Moves every member reference from oldId to newId across logs, observations, links, cutoffs,
    /// side lists and campaign tracking, then bumps the revision once.
    /// </summary>
    public static void RenameMemberDocument(JsonObject state, string oldId, string newId)
    {
        foreach (var log in Array(state, "logs").OfType<JsonObject>().Where(log => string.Equals(Text(log, "memberId"), oldId, StringComparison.OrdinalIgnoreCase)))
        {
            // The first entry of a log's mem array holds the member id and is renamed along with
            // memberId.
            log["memberId"] = newId; if (log["mem"] is JsonArray mem && mem.Count > 0) mem[0] = newId;
        }
        foreach (var observation in Array(state, "observations").OfType<JsonObject>().Where(o => string.Equals(Text(o, "memberId"), oldId, StringComparison.OrdinalIgnoreCase))) observation["memberId"] = newId;
        // Cutoffs are keyed by upper-case id; when both ids have one, the later instant is kept
        // under the new key and the old key is removed.
        var oldKey = oldId.ToUpperInvariant(); var newKey = newId.ToUpperInvariant();
        if (state["retiredMemberCutoffs"] is JsonObject cutoffs && oldKey != newKey && cutoffs[oldKey] is { } oldCutoff)
        {
            var oldValue = Utc(oldCutoff.ToString()); var newValue = Utc(cutoffs[newKey]?.ToString());
            cutoffs[newKey] = (oldValue > newValue ? oldValue : newValue).ToString("O"); cutoffs.Remove(oldKey);
        }
        // Links and observations are scanned again to catch referrer and referred fields as well
        // as memberId.
        foreach (var link in Array(state, "trustedLinks").Concat(Array(state, "observations")).OfType<JsonObject>())
        {
            if (string.Equals(Text(link, "memberId"), oldId, StringComparison.OrdinalIgnoreCase)) link["memberId"] = newId;
            if (string.Equals(Text(link, "referrerMemberId"), oldId, StringComparison.OrdinalIgnoreCase)) link["referrerMemberId"] = newId;
            if (string.Equals(Text(link, "referredMemberId"), oldId, StringComparison.OrdinalIgnoreCase)) link["referredMemberId"] = newId;
        }
        foreach (var entry in new[] { "discountCoupons", "deliveryOutbox", "mileageExchanges", "mileageExpiryNotices" }.SelectMany(key => Array(state, key).OfType<JsonObject>()))
        {
            if (string.Equals(Text(entry, "memberId"), oldId, StringComparison.OrdinalIgnoreCase)) entry["memberId"] = newId;
        }
        foreach (var campaign in Array(state, "campaigns").OfType<JsonObject>())
        {
            var known = Array(campaign, "knownMemberIds");
            // Known member ids and the visit map keys are compared exactly, unlike the
            // case-insensitive matches above.
            for (var i = 0; i < known.Count; i++) if (known[i]?.ToString() == oldId) known[i] = newId;
            if (campaign["lastVisitsAtActivation"] is JsonObject visits && visits[oldId] is { } value) { visits[newId] = value.DeepClone(); visits.Remove(oldId); }
        }
        state["revision"] = checked(Number(state, "revision") + 1);
    }
    /// <summary>
    /// Compares JSON nodes by serializing both to UTF-8 and comparing bytes, so key order and
    /// number formatting count as differences; its buffers are reused, so each call must finish
    /// before the next begins on the same instance.
    /// </summary>
    public sealed class ObservationJsonComparer : IDisposable
    {
        // Buffers grown beyond this size are replaced after each comparison.
        private const int MaxRetainedBytes = 64 * 1024;
        /// <summary>
        /// Each writer is bound to one buffer and is re-pointed whenever that buffer is replaced.
        /// </summary>
        private readonly Utf8JsonWriter _leftWriter;
        private readonly Utf8JsonWriter _rightWriter;
        /// <summary>
        /// Buffers start at 256 bytes and grow as needed during a comparison.
        /// </summary>
        private ArrayBufferWriter<byte> _left = new(256);
        private ArrayBufferWriter<byte> _right = new(256);
        private bool _disposed;

        public ObservationJsonComparer()
        {
            _leftWriter = new Utf8JsonWriter(_left);
            _rightWriter = new Utf8JsonWriter(_right);
        }

        public bool SerializedEquals(JsonNode? left, JsonNode? right) => Compare(left, right, false, false);
        /// <summary>
        /// In payload mode rewardEvaluated is left out of the previous record, and products is left
        /// out of the new one when excludeProducts is set.
        /// </summary>
        internal bool PayloadEquals(JsonObject previous, JsonObject observation, bool excludeProducts) => Compare(previous, observation, true, excludeProducts);

        private bool Compare(JsonNode? left, JsonNode? right, bool payload, bool excludeProducts)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            try
            {
                Write(left, _leftWriter, payload ? "rewardEvaluated" : null);
                Write(right, _rightWriter, excludeProducts ? "products" : null);
                // Two nulls write nothing and so compare equal; exactly one null is never equal.
                return left is null == (right is null) && _left.WrittenSpan.SequenceEqual(_right.WrittenSpan);
            }
            finally
            {
                // Every comparison resets both writers and buffers, even after an exception, so
                // the next call starts empty; oversized buffers are swapped for small ones.
                _leftWriter.Flush();
                _rightWriter.Flush();
                _left.Clear();
                _right.Clear();
                if (_left.Capacity > MaxRetainedBytes) _left = new ArrayBufferWriter<byte>(256);
                if (_right.Capacity > MaxRetainedBytes) _right = new ArrayBufferWriter<byte>(256);
                _leftWriter.Reset(_left);
                _rightWriter.Reset(_right);
            }
        }

        /// <summary>
        /// Writes a JSON object without one named property, following the node's case-insensitive
        /// option; every other value is written unchanged.
        /// </summary>
        private static void Write(JsonNode? value, Utf8JsonWriter writer, string? excludedProperty)
        {
            if (excludedProperty is not null && value is JsonObject obj)
            {
                var comparison = obj.Options?.PropertyNameCaseInsensitive == true ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                writer.WriteStartObject();
                foreach (var (name, nested) in obj)
                {
                    if (name.Equals(excludedProperty, comparison)) continue;
                    writer.WritePropertyName(name);
                    // Null members are written as explicit JSON null so they still take part in
                    // the byte comparison.
                    if (nested is null) writer.WriteNullValue(); else nested.WriteTo(writer);
                }
                writer.WriteEndObject();
                writer.Flush();
                return;
            }
            value?.WriteTo(writer);
            writer.Flush();
        }

        /// <summary>
        /// Disposing twice does nothing; any comparison after disposal throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _leftWriter.Dispose();
            _rightWriter.Dispose();
            _left.Clear();
            _right.Clear();
        }
    }
}
