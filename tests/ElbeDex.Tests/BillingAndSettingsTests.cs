/*
 * Tests time-coupon billing, settlement previews and cancellation rules, plan sale windows,
 * settings files with backup recovery, monitor access grants, input normalisation and the receipt
 * print queue. Billing tests share one fixed Monday-noon clock and a Coupon helper whose amount
 * works out to 20 per minute, so every expected amount can be traced by hand. The three file-based
 * tests each call TempDir for a directory of their own, so no state carries from one test to the
 * next. Each test builds records, makes variants with `with` copies, calls one static policy or
 * one store, and asserts the exact numbers or reasons it returns.
 */
using System.Text.Json;
using ElbeDex;
using Xunit;

public class BillingAndSettingsTests
{
    /// <summary>
    /// Expiry, usability and weekday sale checks in the billing tests are all judged against this
    /// Monday noon.
    /// </summary>
    private static readonly DateTime Monday = new(2026, 11, 2, 12, 0, 0);

    /// <summary>
    /// The minute count fills both minute fields, and the amount is minutes × 20, so 30 used
    /// minutes of a 60-minute coupon are worth 600.
    /// </summary>
    private static TimeCouponSnapshot Coupon(string id, int minutes, string purchased, string expires = "", string owner = "member1", bool canceled = false) =>
        new(id, "Member", owner, "plan", "Member", "1h", minutes, minutes, minutes * 20, "현금", purchased, expires, "", IsPaymentCanceled: canceled);

    [Fact]
    public void DeductMinutesTakesOldestUsableCouponsOfTheOwnerFirst()
    {
        // Of these, only "new" and "older" can be drawn from: "expired" lapsed the night before,
        // "canceled" has its payment canceled, and "other" belongs to member2.
        var coupons = new[]
        {
            Coupon("new", 60, "2026-11-02 09:00:00"), Coupon("expired", 30, "2026-11-01 09:00:00", "2026-11-01 23:00:00"),
            Coupon("older", 20, "2026-10-30 09:00:00"), Coupon("canceled", 50, "2026-10-01 09:00:00", canceled: true),
            Coupon("other", 100, "2026-09-01 09:00:00", owner: "member2")
        };
        // Owner type "member" and " member1 " differ in case and spacing from the coupon values,
        // so both must be normalised before matching.
        var after = TimeBillingCalculator.DeductMinutes(coupons, "member", " member1 ", 50, Monday);
        // Deducting 50 empties "older" (20) first, then takes the other 30 from "new" (60 → 30);
        // the three unusable coupons keep their minutes.
        Assert.Equal([30, 30, 0, 50, 100], after.Select(c => c.RemainingMinutes));
        // 30 minutes used at 20 each gives 600.
        Assert.Equal(600, after[0].UsedAmount);
        // Only "new" still counts, because the expired coupon's 30 minutes are excluded at this
        // clock.
        Assert.Equal(30, TimeBillingCalculator.GetRemainingMinutes(after, "Member", "member1", Monday));
    }

    [Fact]
    public void SettlementPreviewAppliesMinimumChargeToMembersOnly()
    {
        var coupons = new[] { Coupon("c", 90, "2026-11-02 09:00:00") };
        // With 90 minutes remaining and 30 already settled, the original total is 120; the
        // member's target is raised to 60, which is 40 above the 20 passed, leaving 120 − 60 = 60
        // to refund.
        var member = TimeBillingCalculator.CreateSettlementPreview(coupons, "Member", "member1", 20, 60, settledMinutes: 30, Monday);
        Assert.Equal((120, 60, 40, 60, true), (member.OriginalTotalMinutes, member.TargetChargeMinutes, member.ChargeAdjustmentMinutes, member.RefundMinutes, member.UsesRemainingTime));
        Assert.Equal(600, member.BaseDeductedValueAmount);
        // The same coupon, re-owned by a guest, gets no minimum charge: the target stays at 20,
        // 100 minutes are refunded and no base value is deducted.
        var guest = TimeBillingCalculator.CreateSettlementPreview([coupons[0] with { OwnerType = "Guest", OwnerId = "12" }], "guest", "GUEST-12", 20, 60, 30, Monday);
        Assert.Equal((0, 20, 100, 0), (guest.MinimumChargeMinutes, guest.TargetChargeMinutes, guest.RefundMinutes, guest.BaseDeductedValueAmount));
    }

    [Fact]
    public void LiveRemainingTimeCountsThePartialMinuteWhetherOrNotItIsSettled()
    {
        // 95 seconds covers one full minute plus a 35-second partial minute.
        var used = TimeSpan.FromSeconds(95);
        var unsettled = LiveRemainingTime.Calculate([Coupon("c", 60, "2026-11-02 09:00:00")], "Member", "member1", used, 0, [], Monday, out _);
        // 3600 − 95 = 3505 seconds, shown as "00:59" because the partial minute still counts as
        // remaining.
        Assert.Equal(TimeSpan.FromSeconds(3505), unsettled);
        Assert.Equal("00:59", LiveRemainingTime.Format(unsettled));
        // After one minute is settled onto the coupon, 59 × 60 − (95 − 60) is again 3505, so
        // settling does not change what the user sees.
        var settledCoupon = Coupon("c", 60, "2026-11-02 09:00:00") with { RemainingMinutes = 59, UsedMinutes = 1 };
        Assert.Equal(unsettled, LiveRemainingTime.Calculate([settledCoupon], "Member", "member1", used, 1, [], Monday, out _));
    }

    [Fact]
    public void PlansSellOnlyOnTheirDaysAndInclusiveHours()
    {
        // Sold on Mondays and Wednesdays between 09:00 and 18:00.
        var plan = new RatePlanSnapshot("p", "Member", "1h", 60, 1000, true, 30, "mon, wed", "09:00", "18:00", "");
        // The end hour is inclusive: 18:00 sells, 18:01 does not.
        Assert.True(TimeBillingCalculator.IsPlanAvailable(plan, Monday.Date.AddHours(18)));
        Assert.False(TimeBillingCalculator.IsPlanAvailable(plan, Monday.Date.AddHours(18).AddMinutes(1)));
        Assert.False(TimeBillingCalculator.IsPlanAvailable(plan, Monday.AddDays(1)));
        // A guest plan is accepted on Tuesday at 23:00, outside both the listed days and the
        // hours.
        Assert.True(TimeBillingCalculator.IsPlanAvailable(plan with { PlanType = "guest" }, Monday.AddDays(1).Date.AddHours(23)));
        // The test expects a window whose end comes before its start to reject 23:00.
        Assert.False(TimeBillingCalculator.IsPlanAvailable(plan with { SaleStartTime = "22:00", SaleEndTime = "02:00" }, Monday.Date.AddHours(23)));
    }

    /// <summary>
    /// A settlement with 25 and 60 in its first two numeric fields, a base deduction of 40 and a
    /// base settlement of 20; the remaining-time text and the staff name are the variables.
    /// </summary>
    private static SeatSettlementDetailSnapshot Settlement(string remaining = "2시간 15분", string staff = "-") =>
        new("s1", "2026-11-02T03:00:00Z", "12", "n", "member1", "Member", "", "", "", "", "", "", "", remaining, "",
            25, 60, 0, 0, 0, 0, 0, false, true, [], [], [], BaseDeductedMinutes: 40, BaseSettledMinutes: 20, StaffName: staff);

    [Fact]
    public void SettlementCancellationWindowAndReasons()
    {
        var settledAt = new DateTime(2026, 11, 2, 3, 0, 0, DateTimeKind.Utc);
        SettlementCancellationEligibilityReason Reason(SeatSettlementDetailSnapshot s, DateTime now) => SettlementCancellationPolicy.Evaluate(s, now).Reason;
        // Cancellation stays open up to and including ten minutes after settlement.
        Assert.Equal(SettlementCancellationEligibilityReason.Eligible, Reason(Settlement(), settledAt.AddMinutes(10)));
        Assert.Equal(SettlementCancellationEligibilityReason.CancellationWindowExpired, Reason(Settlement(), settledAt.AddMinutes(10).AddSeconds(1)));
        Assert.Equal(SettlementCancellationEligibilityReason.SettlementTimeIsInFuture, Reason(Settlement(), settledAt.AddSeconds(-1)));
        // "0분" parses to zero minutes, which gives NoRemainingTime; "-" does not parse at all,
        // which gives InvalidRemainingTime.
        Assert.Equal(SettlementCancellationEligibilityReason.NoRemainingTime, Reason(Settlement("0분"), settledAt));
        Assert.Equal(SettlementCancellationEligibilityReason.InvalidRemainingTime, Reason(Settlement("-"), settledAt));
        Assert.Equal(SettlementCancellationEligibilityReason.AlreadyCanceled, Reason(Settlement() with { CanceledAtUtc = "x" }, settledAt));
        // Thousands separators are accepted: 1,234 hours × 60 + 5 = 74045 minutes.
        Assert.True(SettlementCancellationPolicy.TryParseRemainingMinutes("1,234시간 5분", out var minutes) && minutes == 74045);
        Assert.True(SettlementCancellationPolicy.TryParseRemainingMinutes("1:30", out minutes) && minutes == 90);
    }

    [Fact]
    public void LoginResumeRefusesStaffSettlementsAndRestoresOnlyUnusedMinimumCharge()
    {
        // Five minutes after settlement, inside the cancellation window.
        var at = new DateTime(2026, 11, 2, 3, 5, 0, DateTimeKind.Utc);
        Assert.Equal(SettlementCancellationEligibilityReason.StaffSettlement, SettlementCancellationPolicy.EvaluateLoginResume(Settlement(staff: "홍길동"), at, "12").Reason);
        // This staff value passes the staff check, but a blank resume seat does not match seat
        // "12".
        Assert.Equal(SettlementCancellationEligibilityReason.DifferentResumeSeat, SettlementCancellationPolicy.EvaluateLoginResume(Settlement(staff: "클라이언트"), at, " ").Reason);
        // Even with no remaining time, resume is allowed when restorable minutes are supplied.
        Assert.True(SettlementCancellationPolicy.EvaluateLoginResume(Settlement("0분"), at, "12", restorableMinutes: 35).CanCancel);
        // Login resume restores 35 (60 − 25) instead of the base 40 and records 25; guests get 0.
        Assert.Equal(new SettlementCancellationRestoration(25, 60, 35, 25), SettlementCancellationPolicy.ResolveLoginResumeRestoration(Settlement()));
        Assert.Equal(0, SettlementCancellationPolicy.ResolveLoginResumeRestoration(Settlement() with { IsGuestUser = true }).RestoreMinutes);
        // Staff cancellation returns the stored base values 40 and 20 unchanged.
        Assert.Equal(new SettlementCancellationRestoration(25, 60, 40, 20), SettlementCancellationPolicy.ResolveStaffCancellationRestoration(Settlement()));
    }

    private static string TempDir()
    {
        // A GUID suffix gives every call a fresh directory.
        var dir = Path.Combine(Path.GetTempPath(), "elbedex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void ProfileSaveKeepsBackupAndRestoresFromItWhenMainFileIsCorruptOrMissing()
    {
        var path = Path.Combine(TempDir(), "local-server.json");
        var store = new LocalServerConnectionProfileStore(path);
        var profile = store.LoadOrCreate();
        profile.Port = 1111;
        // The first save has no earlier file, so only the second save leaves a backup, and that
        // backup holds the previous port 1111.
        store.Save(profile);
        profile.Port = 2222;
        store.Save(profile);
        Assert.Equal(1111, JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(path + ".bak")).GetProperty("port").GetInt32());

        // Corrupting the main file makes the store load the backup, keep the API token it
        // generated, set the broken file aside as one *.corrupt file, and keep the .bak.
        File.WriteAllText(path, "{broken");
        var restored = store.LoadOrCreate();
        Assert.Equal((1111, profile.ApiToken), (restored.Port, restored.ApiToken));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.corrupt"));
        Assert.True(File.Exists(path + ".bak"));

        // With the main file gone, loading falls back to the backup and writes the main file
        // again.
        File.Delete(path);
        Assert.Equal(1111, store.LoadOrCreate().Port);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void MonitorAccessGrantsAreBoundToTheirAddressOrDevice()
    {
        var path = Path.Combine(TempDir(), "monitor-access.json");
        var store = new MonitorAccessGrantStore(path);
        // A request for 400 days is capped at 365, and the IPv4-mapped IPv6 address is stored in
        // plain IPv4 form.
        var (pc, pcToken) = store.Approve(400, "PC-12", "admin", "::ffff:10.0.0.5");
        Assert.Equal((365, "10.0.0.5"), (pc.Days, pc.BoundAddress));
        // The port suffix is ignored when matching the bound address.
        Assert.True(store.TryValidateToken(pcToken, "10.0.0.5:50123"));
        Assert.False(store.TryValidateToken(pcToken, "10.0.0.6"));

        // A mobile grant bound to a device ID never expires and validates only for that device.
        var (phone, phoneToken) = store.Approve(7, "phone", "admin", "device-abc", mobile: true);
        Assert.StartsWith("9999-12-31", phone.ExpiresAtUtc);
        Assert.True(store.TryValidateToken(phoneToken, "device-abc"));
        Assert.False(store.TryValidateToken(phoneToken, "10.0.0.5"));
        // A mobile grant with no binding is limited to one day but validates from any address.
        var (anyPhone, anyToken) = store.Approve(7, "phone2", "admin", "", mobile: true);
        Assert.Equal(1, anyPhone.Days);
        Assert.True(store.TryValidateToken(anyToken, "10.9.9.9"));

        // A second store on the same file sees the saved grants.
        var reopened = new MonitorAccessGrantStore(path);
        Assert.True(reopened.LoadSnapshot("10.0.0.5").Granted);
        // The wildcard pattern revokes the mobile grants and leaves the PC grant usable.
        reopened.Revoke("*mobile*");
        Assert.False(reopened.TryValidateToken(phoneToken, "device-abc"));
        Assert.True(reopened.TryValidateToken(pcToken, "10.0.0.5"));
    }

    [Fact]
    public void InputNormalisationComposesJamoAndNeutralisesFormulas()
    {
        // Separate jamo are composed into syllables, and the space and slash are dropped from
        // identifiers.
        Assert.Equal("관리자", InputSecurity.NormalizeMemberIdentifier("ㄱㅗㅏㄴ ㄹㅣ/ㅈㅏ"));
        Assert.Equal("달가", InputSecurity.NormalizeMemberSearchText("ㄷㅏㄹㄱㅏ"));
        // The bidi override is stripped, and the leading "=" gets an apostrophe so spreadsheets
        // read it as text.
        Assert.Equal("'=cmd", InputSecurity.NormalizeExternalText("\u202E=cmd", 10));
        // The run of control characters becomes one space, and the trailing newline is removed
        // when line breaks are disallowed.
        Assert.Equal("a b", InputSecurity.NormalizePlainText("a\u0001\u0002b\n", 10, allowLineBreaks: false));
    }

    [Fact]
    public void CustomerDepositorNameLongerThanTenCharactersIsRejected()
    {
        // Eleven Hangul syllables, one past the ten-character limit.
        Assert.False(BankTransferDepositorNameRules.TryNormalizeCustomerEditableName("가나다라마바사아자차카", out _, out var message));
        Assert.Equal("10자까지 입력할 수 있습니다.", message);
    }

    [Fact]
    public void PaidGameProcessNameListKeepsNamesUpToTheRuleLimit()
    {
        // Commas, semicolons and newlines all separate names, and the limit of 3 drops d.exe.
        Assert.Equal(["a.exe", "b.exe", "c.exe"], PaidGameSettingsDefaults.NormalizeProcessNameList("a.exe, b.exe; c.exe\nd.exe", 3));
    }

    [Fact]
    public void ReceiptStoreKeepsTakingJobsAfterFiveThousandFinishedOnes()
    {
        var path = Path.Combine(TempDir(), "receipts.json");
        var now = new DateTime(2026, 11, 2, 3, 0, 0, DateTimeKind.Utc);
        var at = now.ToString("O");
        // Five thousand already-accepted jobs, written with Web serializer defaults so the
        // property names match the store's file.
        var jobs = Enumerable.Range(0, 5000).Select(i =>
            new WirelessReceiptPrintJob($"j{i}", $"r{i}", "tablet", "c1", $"o{i}", 1, 1000, "t", "f", "accepted", at, at, "k", 1));
        File.WriteAllText(path, JsonSerializer.Serialize(new { jobs, workerHashes = new Dictionary<string, string>() }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        // The injected clock pins every timestamp the store writes.
        var store = new WirelessReceiptPrintStore(path, () => now);

        // The store must accept job 5001 as queued.
        var job = store.Enqueue(new WirelessReceiptPrintRequest("r5000", "tablet", "c1", "o5000", 1, 1000), "f", "t");

        Assert.Equal("queued", job.Status);
        // The store drops the oldest finished job to make room.
        Assert.Null(store.FindByRequest("r0", "tablet"));
    }
}
