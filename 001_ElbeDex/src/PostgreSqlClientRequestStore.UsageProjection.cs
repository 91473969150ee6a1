using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    public CustomerRewardHistory ProjectCustomerRewardHistory(
        JsonObject state, MemberProfileSnapshot member, DateTime nowUtc,
        string? month, string? kind, string? cursor)
    {
        var start = CustomerRewardProjection.MonthStart(month, nowUtc);
        var orders = QueryProductOrderHistory(memberId: member.MemberId, allRows: true).Orders ?? [];
        var mileageLogs = LoadOperationLogsForRange(
            DateTime.SpecifyKind(start.AddHours(-9), DateTimeKind.Utc),
            DateTime.SpecifyKind(start.AddMonths(1).AddHours(-9), DateTimeKind.Utc), "",
            ["mileage"])
            .Where(l => string.Equals(l.MemberId, member.MemberId, StringComparison.OrdinalIgnoreCase)).ToArray();
        return CustomerRewardProjection.History(
            state, member, LoadCustomerRewardMileageGrants(member.MemberId),
            LoadCustomerProductMileageLedger(member.MemberId), nowUtc,
            GetCurrentEncryptionKey(), month, kind, cursor, orders, mileageLogs);
    }
    public CustomerRewardCoupons ProjectCustomerRewardCoupons(
        string memberId, DateTime nowUtc, string? state = null, string? cursor = null) =>
        CustomerRewardProjection.Coupons(memberId, LoadCustomerEventCouponPayoutHistory(memberId),
            QueryProductOrderHistory(memberId: memberId, allRows: true).Orders ?? [],
            LoadRewardDiscountCoupons(memberId, nowUtc, true),
            nowUtc, GetCurrentEncryptionKey(), state, cursor);
    public int CountCustomerRewardActiveCoupons(string memberId, DateTime nowUtc) =>
        ClientMarketingEventEvaluator.BuildProductCouponsFromPayoutHistory(
            memberId, LoadCustomerEventCouponPayoutHistory(memberId),
            QueryProductOrderHistory(memberId: memberId, allRows: true).Orders ?? [], int.MaxValue)
                .Count(c => c.IsUsable)
            + LoadRewardDiscountCoupons(memberId, nowUtc, false).Count;
    public CustomerRewardReferralProgress ProjectCustomerRewardReferrals(
        string memberId, DateTime nowUtc) =>
        CustomerRewardProjection.Referrals(
            LoadRewardMarketingOperationalState("trustedLinks"), memberId, nowUtc,
            GetCurrentEncryptionKey());

    private static void ValidateCustomerRewardWriteKey(string idempotencyKey)
    {
        if (!Guid.TryParseExact(idempotencyKey, "D", out _))
            throw new ArgumentException("요청 번호를 확인해 주세요.");
    }
    private static void ValidateCustomerRewardWriteProof(
        MemberProfileSnapshot member, string revision, DateTime nowUtc)
    {
        if (!RewardMarketingRules.IsGrantEligible(member) ||
            member.RequiresPasswordChange ||
            MemberDeletionPolicy.IsPurgeDue(member, nowUtc) ||
            !SecurityTokenComparer.FixedTimeEquals(
                revision, MobileOwnerMemberPolicy.PasswordRevision(member)))
            throw new RewardMarketingConflictException("매장 회원을 다시 연결해 주세요.");
    }

    public (
        JsonObject State,
        CustomerRewardClaimOutcome Outcome) ClaimCustomerReward(
        CustomerRewardClaimRequest proof,
        ProductCatalogSnapshot catalog,
        DateTime nowUtc,
        Func<JsonObject, MemberProfileSnapshot, JsonObject, JsonObject> resolveAuthoritativeRequest)
    {
        ValidateCustomerRewardWriteKey(proof.IdempotencyKey);
        if (proof.ClaimKey is not { Length: 64 } ||
            !proof.ClaimKey.All(Uri.IsHexDigit))
            return (LoadCustomerRewardState(proof.VerifiedMemberId),
                new("notEligible", ""));
        var outcome = new CustomerRewardClaimOutcome("notEligible", "");
        var result = MutateRewardMarketing(
            (connection, transaction, key, current) =>
        {
            AcquireFinalSettlementCommitLocks(
                connection, transaction,
                [CreateFinalSettlementOwnerLockKey("Member", proof.VerifiedMemberId)]);
            if (!TryLoadMemberForMileageTransactionUpdate(
                    connection, transaction, key, proof.VerifiedMemberId, out var member,
                    out _, out _, out _))
                throw new RewardMarketingConflictException("매장 회원을 다시 연결해 주세요.");
            ValidateCustomerRewardWriteProof(member, proof.CredentialRevision, nowUtc);
            var owned = RewardMarketingRules.Array(current, "logs").FirstOrDefault(l =>
                SameProductMileageMember(RewardMarketingRules.Text(l, "memberId"), member.MemberId) &&
                RewardMarketingRules.Text(l, "appIdempotencyKey") == proof.IdempotencyKey);
            if (owned is not null)
            {
                if (!SecurityTokenComparer.FixedTimeEquals(
                        RewardMarketingRules.Text(owned, "appClaimKey"), proof.ClaimKey))
                    throw new RewardMarketingConflictException("같은 요청 번호로 다른 보상을 받을 수 없습니다.");
                outcome = new(RewardMarketingRules.Text(owned, "appResult"),
                    RewardMarketingRules.Text(owned, "appRewardText"));
                return current;
            }
            var existing = RewardMarketingRules.Array(current, "logs").FirstOrDefault(l =>
                SameProductMileageMember(RewardMarketingRules.Text(l, "memberId"), member.MemberId) &&
                RewardMarketingRules.Text(l, "appClaimKey") == proof.ClaimKey &&
                RewardMarketingRules.Text(l, "status") is "done" or "wait" or "back");
            var campaign = RewardMarketingRules.Array(current, "campaigns")
                .OfType<JsonObject>().FirstOrDefault(c =>
                    RewardMarketingRules.Flag(c["channels"], "app") &&
                    SecurityTokenComparer.FixedTimeEquals(
                        CustomerRewardProjection.ClaimKey(key, member.MemberId, c, current, nowUtc),
                        proof.ClaimKey));
            JsonObject? request = existing is null && campaign is not null &&
                RewardMarketingRules.IsCampaignOpen(campaign, nowUtc)
                ? resolveAuthoritativeRequest(current, member, campaign) : null;
            var rewardText = campaign is null ? RewardMarketingRules.Text(existing, "appRewardText")
                : string.Join(" + ", RewardMarketingRules.Array(campaign, "rewards")
                    .Select(RewardMarketingPublication.DescribeReward));
            if (request is not null)
            {
                current = GrantRewardMarketingUnsafe(connection, transaction, key,
                    current, request, catalog, nowUtc, true);
                var grantedLog = RewardMarketingRules.Array(current, "logs").OfType<JsonObject>().First(l =>
                    RewardMarketingRules.Text(l, "requestId") == RewardMarketingRules.Text(request, "requestId") &&
                    SameProductMileageMember(RewardMarketingRules.Text(l, "memberId"), member.MemberId));
                outcome = new(RewardMarketingRules.Text(grantedLog, "status") == "wait" ? "pendingApproval" : "granted", rewardText);
                existing = grantedLog;
            }
            else
            {
                outcome = new(existing is null ? "notEligible" :
                    RewardMarketingRules.Text(existing, "status") == "wait" ? "pendingApproval" : "alreadyClaimed", rewardText);
                var receipt = new JsonObject
                {
                    ["id"] = "acr" + RewardMarketingRules.Id(member.MemberId.ToUpperInvariant() + "|" + proof.IdempotencyKey),
                    ["memberId"] = member.MemberId,
                    ["at"] = nowUtc.ToString("O"),
                    ["status"] = "rej",
                    ["camp"] = "앱 보상 수령 확인",
                    ["note"] = "보상 수령 자격 확인",
                    ["rw"] = new JsonArray(),
                    ["appReceipt"] = true
                };
                RewardMarketingRules.Array(current, "logs").Insert(0, receipt);
                existing = receipt;
            }
            existing["appClaimKey"] = proof.ClaimKey;
            existing["appIdempotencyKey"] = proof.IdempotencyKey;
            existing["appResult"] = outcome.Result;
            existing["appRewardText"] = outcome.RewardText;
            current["revision"] = checked(RewardMarketingRules.Number(current, "revision") + 1);
            return current;
        });
        return (result, outcome);
    }

    public (
        JsonObject State,
        CustomerRewardExchangeResponse Response) ExchangeCustomerReward(
        CustomerRewardExchangeRequest proof, DateTime nowUtc)
    {
        ValidateCustomerRewardWriteKey(proof.IdempotencyKey);
        CustomerRewardExchangeResponse? response = null;
        var result = MutateRewardMarketing((connection, transaction, key, current) =>
        {
            var exchanges = RewardMileageArray(current, "mileageExchanges");
            var generic = exchanges.OfType<JsonObject>().FirstOrDefault(e =>
                RewardMarketingRules.Text(e, "appIdempotencyKey") == proof.IdempotencyKey);
            if (generic is not null)
            {
                if (!SecurityTokenComparer.FixedTimeEquals(
                    RewardMarketingRules.Text(generic, "memberId"), proof.VerifiedMemberId))
                    throw new RewardMarketingConflictException("같은 요청 번호로 다른 교환은 받을 수 없습니다.");
                var exchangeConversion = checked((int)RewardMarketingRules.Number(generic, "exPoint", 10));
                var minutesPerUnit = checked((int)RewardMarketingRules.Number(generic, "exMin", 60));
                if (proof.Points is null ||
                    !RewardMileagePolicy.TryReadExchange(
                        proof.Points.Value, exchangeConversion, minutesPerUnit,
                        out var requestedUnits, out _) ||
                    RewardMarketingRules.Number(generic, "points") != (long)proof.Points * RewardMileagePolicy.GeneralPointsPerUnit ||
                    RewardMarketingRules.Number(generic, "minutes") != checked((long)proof.Points * minutesPerUnit))
                    throw new RewardMarketingConflictException("같은 요청 번호로 다른 교환은 받을 수 없습니다.");
                response = new("generic", proof.VerifiedMemberId,
                    checked((int)RewardMarketingRules.Number(generic, "points")),
                    checked((int)RewardMarketingRules.Number(generic, "minutes")), 0,
                    ParseGrants(RewardMarketingRules.Text(generic, "grants"),
                        checked((int)RewardMarketingRules.Number(generic, "minutes"))).GrantLayers,
                    "일반 마일리지가 보유 시간권으로 전환되었습니다.",
                    checked((long)RewardMarketingRules.Number(generic, "revision")), true);
                return current;
            }
            var existing = RewardMileageArray(current, "mileageRefunds").OfType<JsonObject>()
                .FirstOrDefault(r => RewardMarketingRules.Text(r, "appKey") == proof.IdempotencyKey);
            if (existing is not null)
            {
                if (!SecurityTokenComparer.FixedTimeEquals(
                    RewardMarketingRules.Text(existing, "memberId"), proof.VerifiedMemberId) ||
                    RewardMarketingRules.Text(existing, "appPayload") != RewardMarketingRules.Fingerprint(new JsonObject
                    {
                        ["sourceIds"] = new JsonArray(proof.SourceIds.Select(id => JsonValue.Create(id)).ToArray())
                    }))
                    throw new RewardMarketingConflictException("같은 요청 번호로 다른 복구를 받을 수 없습니다.");
                response = new("refund", proof.VerifiedMemberId, 0, 0,
                    checked((int)RewardMarketingRules.Number(existing, "points")), Array.Empty<string>(),
                    "만료된 시간권이 일반 마일리지로 복구되었습니다.",
                    RewardMarketingRules.Number(existing, "revision"), true);
                return current;
            }
            if (!TryLoadMemberForMileageTransactionUpdate(connection, transaction, key,
                proof.VerifiedMemberId, out var member, out _, out _, out _))
                throw new RewardMarketingConflictException("매장 회원을 다시 연결해 주세요.");
            ValidateCustomerRewardWriteProof(member, proof.CredentialRevision, nowUtc);
            var catalog = LoadProductCatalog();
            var grants = LoadPurchasedMileageGrants(proof.VerifiedMemberId).ToList();
            if (proof.Mode == "refund")
            {
                if (proof.SourceIds is not ({ Count: > 0 and <= 10 } sourceIds) ||
                    sourceIds.Distinct(StringComparer.Ordinal).Count() != sourceIds.Count ||
                    sourceIds.Any(id => !Guid.TryParseExact(id, "D", out _)) ||
                    !RewardMileagePolicy.ExpiredSourceIdsAreEligible(grants, catalog,
                        sourceIds, nowUtc))
                    throw new RewardMarketingConflictException(
                        "복구할 수 있는 만료 시간권이 없습니다.");
                var consumed = RewardMileageArray(current, "mileageRefunds").OfType<JsonObject>()
                    .SelectMany(r => RewardMarketingRules.Array(r, "sourceIds"))
                    .Select(i => RewardMarketingRules.Text((JsonNode?)i)).ToHashSet();
                var at = nowUtc.ToString("O");
                var refundId = "mr" + RewardMarketingRules.Id(proof.IdempotencyKey);
                var couponIds = RewardMarketingRules.Array(current, "timeCoupons").OfType<JsonObject>()
                    .Select(c => RewardMarketingRules.Text(c, "id")).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var selected = grants.Where(g => couponIds.Contains(g.CouponId) &&
                    sourceIds.Contains(g.SourcePayoutId, StringComparer.Ordinal) &&
                    !consumed.Contains(g.GrantId)).ToArray();
                if (selected.Length == 0 ||
                    !RewardMileagePolicy.TryRecoverableAmount(
                        catalog, selected.Select(g => g.ProductId), out var refundPoints))
                    throw new RewardMarketingConflictException(
                        "복구할 수 있는 만료 시간권이 없습니다.");
                if (refundPoints > int.MaxValue - member.MileageBalance)
                    throw new RewardMarketingConflictException(
                        "일반 마일리지 한도 안에서 전환해 주세요.");
                var member2 = member with { MileageBalance = checked(member.MileageBalance + refundPoints) };
                var logId = "mt" + refundId[2..];
                var coupon = new TimeCouponSnapshot(logId, "MileageRefund", member2.MemberId,
                    refundId, "Member", "만료 시간권 일반 마일리지 전환", 0, 0, 0,
                     "마일리지 복구", $"{nowUtc.AddHours(9):O}", $"{nowUtc.AddHours(9):O}",
                     $"{refundPoints:N0}P 추가지급", 0, 0, 0, 0, "", null, null, false, "", "time-only");
                AcquireTimeCouponOwnerLocks(connection, transaction, [coupon]);
                UpsertTimeCoupon(connection, transaction, coupon, key, false);
                UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, at);
                var appliedRevision = RewardMarketingRules.Number(current, "revision") + 1;
                RewardMarketingRules.SetNumber(current, "revision", appliedRevision);
                RewardMileageArray(current, "mileageRefunds").Add(new JsonObject
                {
                    ["id"] = refundId, ["memberId"] = member2.MemberId,
                    ["sourceIds"] = new JsonArray(selected.Select(g => (JsonNode?)g.GrantId).ToArray()),
                    ["points"] = refundPoints, ["at"] = at, ["appKey"] = proof.IdempotencyKey,
                    ["appPayload"] = RewardMarketingRules.Fingerprint(new JsonObject
                    {
                        ["sourceIds"] = new JsonArray(proof.SourceIds.Select(id => JsonValue.Create(id)).ToArray())
                    }), ["revision"] = appliedRevision
                });
                InsertOperationLog(connection, transaction, key, new OperationLogSnapshot(logId, "mileage", "server", "-",
                    member2.MemberId, member2.MemberName, "만료 시간권 전환",
                    $"일반 마일리지 {refundPoints:N0}P 추가 / 잔액 {member2.MileageBalance:N0}P", refundPoints, at));
                response = new("refund", member2.MemberId, 0, 0, refundPoints,
                    Array.Empty<string>(), "만료된 시간권이 일반 마일리지로 복구되었습니다.",
                    appliedRevision, false);
                return current;
            }
            var setting = RewardMarketingRules.NestedObject(current, "rewardMileageExchangeSetting");
            var points = checked((int)RewardMarketingRules.Number(setting, "points", 5000));
            var minutes = checked((int)RewardMarketingRules.Number(setting, "minutes"));
            var conversion = checked((int)RewardMarketingRules.Number(setting, "point", 10));
            var exchangeMinutes = checked((int)RewardMarketingRules.Number(setting, "minute", 60));
            if (proof.Points is not null || proof.Mode != "exchange" ||
                !RewardMileagePolicy.TryReadExchange(points, conversion, exchangeMinutes,
                out var fiveThousandUnits, out _) ||
                !RewardMileagePolicy.TryReadExchange(minutes, conversion, exchangeMinutes,
                    out var sixtyUnits, out _))
                throw new RewardMigrationProofException("서버의 마일리지 교환 설정을 확인해 주세요.");
            var userTitle = sixtyUnits == 60 ? proof.Mode == "exchange" ? "마일리지 60분 즉시 지급" : "기존 마일리지 교환권"
                : $"{sixtyUnits}분 마일리지 시간권";
            var legacyTitle = userTitle == "기존 마일리지 교환권" ? "" : userTitle;
            var minuteCoupon = RewardMarketingRules.Array(current, "timeCoupons")
                .OfType<JsonObject>().FirstOrDefault(c =>
                    SameProductMileageMember(RewardMarketingRules.Text(c, "memberId"), member.MemberId) &&
                    (RewardMarketingRules.Text(c, "appIdempotencyKey") == proof.IdempotencyKey ||
                    (proof.Mode == "legacy" &&
                    RewardMarketingRules.Text(c, "issueType") == "mileage" &&
                    RewardMarketingRules.Text(c, "title", "기존 마일리지 교환권") == (string.IsNullOrWhiteSpace(legacyTitle) ? RewardMarketingRules.Text(c, "title", "기존 마일리지 교환권") : legacyTitle) &&
                    RewardMarketingRules.Number(c, "deductPoints", 0) == points &&
                    RewardMarketingRules.Number(c, "remainMin") == minutes &&
                    RewardMarketingRules.Number(c, "exchangeUnit", 1) == 1)));
            var deduction = RewardMileagePolicy.CreateDeductionPlan(grants, nowUtc, sixtyUnits);
            if (proof.Mode == "legacy")
            {
                if (minuteCoupon is null || !SecurityTokenComparer.FixedTimeEquals(
                    RewardMarketingRules.Text(minuteCoupon, "id"), proof.LegacyCouponId))
                    throw new RewardMarketingConflictException("교환할 60분권을 다시 선택해 주세요.");
                var couponId = RewardMarketingRules.Text(minuteCoupon, "id");
                if (!grants.Any(g => g.CouponId == couponId &&
                    (g.ExpiresAtUtc is null || g.ExpiresAtUtc > nowUtc)))
                    throw new RewardMarketingConflictException("연결된 마일리지만 일반 마일리지로 전환할 수 있습니다.");
                var product = catalog.FindMatchingProductByPricing(
                    "마일리지", points, minutes, out var catalogQuery);
                if (product is not null && catalogQuery is not null &&
                    !string.Equals(product.Category, RewardMileagePolicy.GeneralProductCategory, StringComparison.OrdinalIgnoreCase))
                    grants.RemoveAll(g => g.CouponId == couponId);
                var couponRemaining = grants.Where(g => g.CouponId == couponId)
                    .Sum(g => checked((int)g.RemainingAmount));
                var refundId = "mr" + RewardMarketingRules.Id("legacy|" + proof.IdempotencyKey);
                var refundExists = RewardMileageArray(current, "mileageRefunds").OfType<JsonObject>()
                    .Any(r => RewardMarketingRules.Text(r, "id") == refundId || (
                        SameProductMileageMember(RewardMarketingRules.Text(r, "memberId"), member.MemberId) &&
                        RewardMarketingRules.Array(r, "sourceIds").Select(RewardMarketingRules.Text).Contains(couponId)));
                if (catalogQuery is not null || couponRemaining != points || refundExists)
                    throw new RewardMarketingConflictException("이 60분권은 전환할 수 없습니다.");
                RewardMarketingRules.Array(current, "timeCoupons").Remove(minuteCoupon);
                var at = nowUtc.ToString("O");
                var member2 = member with { MileageBalance = checked(member.MileageBalance + points) };
                AcquireTimeCouponOwnerLocks(connection, transaction,
                    RewardMarketingRules.Array(current, "timeCoupons").OfType<JsonObject>()
                        .Select(TimeCouponSnapshot.FromJson));
                DeleteTimeCouponById(connection, transaction, key, couponId);
                RewardMileageArray(current, "mileageRefunds").Add(new JsonObject
                {
                    ["id"] = refundId,
                    ["memberId"] = member2.MemberId,
                    ["sourceIds"] = new JsonArray((JsonNode?)couponId),
                    ["points"] = points,
                    ["at"] = at
                });
                InsertOperationLog(connection, transaction, key, new OperationLogSnapshot("mt" + refundId[2..],
                    "mileage", "server", "-", member2.MemberId, member2.MemberName,
                    "기존 60분권 마일리지 전환",
                    $"일반 마일리지 {points:N0}P 추가 / 잔액 {member2.MileageBalance:N0}P", points, at));
                RewardMarketingRules.SetNumber(current, "revision",
                    RewardMarketingRules.Number(current, "revision") + 1);
                response = new("legacy", member2.MemberId, 0, points, points,
                    Array.Empty<string>(), "기존 60분권이 마일리지로 다시 적립되어 교환할 수 있게 되었습니다.",
                    checked((long)RewardMarketingRules.Number(current, "revision")), false);
                return current;
            }
            if (minuteCoupon is not null ||
                !grants.Any(g => g.ExpiresAtUtc is null || g.ExpiresAtUtc > nowUtc) ||
                RewardMileagePolicy.SumRemainingMinutes(grants) < deduction.Minutes)
                throw new RewardMarketingConflictException("교환할 60분권을 다시 선택해 주세요.");
            var exchangeId = "mx" + RewardMarketingRules.Id(proof.IdempotencyKey);
            var applyResult = ApplyRewardMileageExchange(connection, transaction, key, current,
                member, grants, 1, points, minutes, nowUtc, exchangeId, userTitle);
            response = new("exchange", applyResult.Member.MemberId, points, minutes, 0,
                Array.Empty<string>(), proof.Mode == "legacy" ? "기존 마일리지를 60분권으로 교환했습니다." :
                "마일리지가 60분권으로 교환되었습니다.",
                checked((long)RewardMarketingRules.Number(current, "revision")), false);
            return applyResult.Changed ? current :
                throw new RewardMarketingConflictException("교환할 60분권을 다시 선택해 주세요.");
        });
        return (result, response!);
    }

    private (MemberProfileSnapshot Member, bool Changed) ApplyRewardMileageExchange(
        NpgsqlConnection connection, NpgsqlTransaction transaction, string key,
        JsonObject state, MemberProfileSnapshot member, List<MemberMileageGrantSnapshot> grants,
        long units, int points, int minutes, DateTime nowUtc, string exchangeId, string title)
    {
        var grantedMinutes = checked((int)(units * minutes));
        var deductedPoints = checked((int)(units * points));
        var memberId = member.MemberId;
        var at = nowUtc.ToString("O", CultureInfo.InvariantCulture);
        var couponId = "mt" + exchangeId[2..];
        var untracked = deductedPoints;
        var changed = false;
        var deductions = new JsonArray();
        var order = grants.Select((g, index) => (Grant: g, Index: index))
            .Where(p => RewardMileageGrantBelongsToCurrentMember(state, p.Grant) &&
                SameRewardMileageOwner(p.Grant.MemberId, memberId) &&
                p.Grant.RemainingAmount > 0 &&
                (RewardMarketingRules.Utc(p.Grant.ExpiresAtUtc) == DateTime.MinValue ||
                 RewardMarketingRules.Utc(p.Grant.ExpiresAtUtc) > nowUtc))
            .OrderBy(p => RewardMarketingRules.Utc(p.Grant.ExpiresAtUtc) == DateTime.MinValue
                ? DateTime.MaxValue : RewardMarketingRules.Utc(p.Grant.ExpiresAtUtc))
            .ThenBy(p => p.Grant.CreatedAtUtc, StringComparer.Ordinal)
            .ThenBy(p => p.Grant.GrantId, StringComparer.Ordinal)
            .Select(p => p.Index)
            .ToArray();
        foreach (var index in order)
        {
            var amount = Math.Min(untracked, grants[index].RemainingAmount);
            if (amount == 0) break;
            grants[index] = grants[index] with { RemainingAmount = grants[index].RemainingAmount - amount };
            deductions.Add(new JsonObject
            {
                ["grantId"] = grants[index].GrantId,
                ["amount"] = amount
            });
            untracked -= amount;
            changed = true;
        }
        member = member with { MileageBalance = member.MileageBalance - deductedPoints };
        var coupon = new TimeCouponSnapshot(couponId, "Member", memberId, couponId, "Member", title,
            grantedMinutes, grantedMinutes, 0, "마일리지 교환",
            RewardMarketingRules.Korean(nowUtc).ToString("O"),
            RewardMarketingRules.Korean(nowUtc).AddDays(180).ToString("O"),
            $"{deductedPoints:N0}P → {grantedMinutes:N0}분 / {points:N0}P당 {minutes:N0}분",
            0, 0, 0, 0, "", null, null, false, "", "time-only", "", "", null, 0L, 0);
        AcquireTimeCouponOwnerLocks(connection, transaction, [coupon]);
        UpsertTimeCoupon(connection, transaction, coupon, key, false);
        UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, at);
        RewardMileageArray(state, "mileageExchanges").Add(new JsonObject
        {
            ["id"] = exchangeId,
            ["memberId"] = memberId,
            ["at"] = at,
            ["points"] = deductedPoints,
            ["minutes"] = grantedMinutes,
            ["exPoint"] = points,
            ["exMin"] = minutes,
            ["couponId"] = couponId,
            ["deductions"] = deductions,
            ["untrackedPoints"] = untracked
        });
        InsertOperationLog(connection, transaction, key, new OperationLogSnapshot(exchangeId, "mileage", "server", "-",
            memberId, member.MemberName, title,
            $"일반 마일리지 {deductedPoints:N0}P 차감 / 이용시간 {grantedMinutes:N0}분 지급 / 잔액 {member.MileageBalance:N0}P",
            deductedPoints, at));
        return (member, changed);
    }

    public GameDetailRetentionResult CompactExpiredGameDetails(
        DateTime utcNow, int maxRecords = 12)
    {
        using var workAllocations = WorkAllocationTelemetry.Measure(
            MeasuredWork.DetailRetention);
        if (!System.Threading.Monitor.TryEnter(_gameDetailRetentionSync))
            return new(0, 0, 0, 0, 0);
        try
        {
        EnsureCreated();
        var timer = Stopwatch.StartNew();
        var key = LoadOrCreateEncryptionKeyCached();
        var scanned = 0;
        var compacted = 0;
        var unverified = 0;
        var misses = 0;
        long before = 0, after = 0;
        using var connection = OpenConnection();
        while (scanned < Math.Clamp(maxRecords, 1, 24) &&
               misses < 3 && timer.ElapsedMilliseconds < 500)
        {
            var game = _gameDetailRetentionNextGame++ % 3;
            _gameDetailRetentionNextGame %= 3;
            var table = GameDetailTable(game);
            string rowKey, payloadText; DateTime updatedAt;
            using (var select = connection.CreateCommand())
            {
                select.CommandTimeout = 2;
                select.CommandText =
                    "SELECT g.row_key, g.payload, g.updated_at_utc FROM " + table + " g\r\n" +
                    "LEFT JOIN game_detail_retention_state s ON s.game_kind = @game AND s.row_key = g.row_key\r\n" +
                    "WHERE g.ended_at_utc < @cutoff\r\n" +
                    "  AND (s.row_key IS NULL OR s.source_updated_at_utc <> g.updated_at_utc OR s.summary_version <> @version)\r\n" +
                    "ORDER BY g.ended_at_utc DESC, g.row_key DESC LIMIT 1;";
                select.Parameters.AddWithValue("game", table);
                select.Parameters.AddWithValue("version", 2);
                select.Parameters.AddWithValue("cutoff", NormalizeTimestampUtc(utcNow).AddDays(-40));
                using var reader = select.ExecuteReader();
                if (!reader.Read()) { misses++; continue; }
                misses = 0;
                rowKey = reader.GetString(0);
                payloadText = reader.GetString(1);
                updatedAt = reader.GetDateTime(2);
            }
            scanned++;
            var plaintext = TryDecryptPayload(payloadText, key);
            var (saved, localData) = plaintext is null
                ? ((string?)null, false)
                : SummarizeStoredGameDetail(game, plaintext, utcNow);
            var verified = saved is not null;
            var changed = verified && saved != plaintext;
            var savedPayload = changed ? EncryptionServices.Encrypt(saved!, key) : payloadText;
            using var transaction = connection.BeginTransaction();
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandTimeout = 2;
            update.CommandText =
                "SET LOCAL lock_timeout = '100ms'; SET LOCAL statement_timeout = '1500ms';";
            update.ExecuteNonQuery();
            update.CommandText =
                "SELECT 1 FROM " + table + " WHERE row_key=@id AND payload=@original AND updated_at_utc=@updated FOR UPDATE SKIP LOCKED;";
            update.Parameters.AddWithValue("id", rowKey);
            update.Parameters.AddWithValue("original", payloadText);
            update.Parameters.AddWithValue("updated", updatedAt);
            if (update.ExecuteScalar() is null) { transaction.Rollback(); break; }
            if (changed)
            {
                update.CommandText =
                    "UPDATE " + table + " SET payload=@saved, has_local_game_data=@local WHERE row_key=@id;";
                update.Parameters.AddWithValue("saved", savedPayload);
                update.Parameters.AddWithValue("local", localData);
                update.ExecuteNonQuery();
            }
            update.CommandText =
                "INSERT INTO game_detail_retention_state(game_kind,row_key,source_updated_at_utc,summary_version,verified)\r\n" +
                "VALUES(@game,@id,@updated,@version,@verified)\r\n" +
                "ON CONFLICT(game_kind,row_key) DO UPDATE SET source_updated_at_utc=EXCLUDED.source_updated_at_utc,\r\n" +
                "    summary_version=EXCLUDED.summary_version,verified=EXCLUDED.verified;";
            update.Parameters.AddWithValue("game", table);
            update.Parameters.AddWithValue("version", 2);
            update.Parameters.AddWithValue("verified", verified);
            update.ExecuteNonQuery();
            transaction.Commit();
            if (changed)
            {
                compacted++;
                before += Encoding.UTF8.GetByteCount(plaintext!);
                after += Encoding.UTF8.GetByteCount(saved!);
            }
            if (!verified) unverified++;
        }
        if (misses == 3)
        {
            CleanupGameDetailRetentionState(connection);
        }
        return new(scanned, compacted, unverified, before, after);
        }
        finally { System.Threading.Monitor.Exit(_gameDetailRetentionSync); }
    }

    private static string GameDetailTable(int game) => game switch
    {
        0 => "riot_league_game_data",
        1 => "riot_valorant_game_data",
        2 => "pubg_game_data",
        _ => throw new ArgumentOutOfRangeException(nameof(game)),
    };

    private void CleanupGameDetailRetentionState(NpgsqlConnection connection)
    {
        var keys = new List<(string, string)>();
        using (var read = connection.CreateCommand())
        {
            read.CommandTimeout = 2;
            read.CommandText =
                "SELECT game_kind,row_key FROM game_detail_retention_state " +
                "WHERE (game_kind,row_key) > (@game,@row) ORDER BY game_kind,row_key LIMIT 128";
            read.Parameters.AddWithValue("game", _gameDetailCleanupGame);
            read.Parameters.AddWithValue("row", _gameDetailCleanupRow);
            using var reader = read.ExecuteReader();
            while (reader.Read()) keys.Add((reader.GetString(0), reader.GetString(1)));
        }
        foreach (var game in new[] { "riot_league_game_data",
                                     "riot_valorant_game_data", "pubg_game_data" })
        {
            var ids = keys.Where(r => r.Item1 == game).Select(r => r.Item2).ToArray();
            if (ids.Length == 0) continue;
            using var delete = connection.CreateCommand();
            delete.CommandTimeout = 2;
            delete.CommandText =
                "DELETE FROM game_detail_retention_state s WHERE game_kind=@game AND " +
                "row_key=ANY(@ids) AND NOT EXISTS (SELECT 1 FROM " + game + " g WHERE g.row_key=s.row_key)";
            delete.Parameters.AddWithValue("game", game);
            delete.Parameters.AddWithValue("ids", ids);
            delete.ExecuteNonQuery();
        }
        if (keys.Count >= 128)
        {
            (_gameDetailCleanupGame, _gameDetailCleanupRow) = keys[^1];
        }
        else
        {
            _gameDetailCleanupGame = "";
            _gameDetailCleanupRow = "";
        }
    }
}
