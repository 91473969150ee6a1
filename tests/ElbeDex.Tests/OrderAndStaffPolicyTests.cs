/*
 * Checks three store policies: the restricted-hours seat hold, the product-sale limits of the
 * staff on shift, and mileage expiry notices for a member id that is reused. The last test reaches
 * a private static method of ElbeDexStore by reflection and works on a JsonObject state in place.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using ElbeDex;
using Xunit;

public class OrderAndStaffPolicyTests
{
    private static readonly DateTime Night = new(2026, 11, 2, 14, 0, 0, DateTimeKind.Utc);

    private static SeatLayoutSnapshot EmptySeat(string pc) => new(
        pc, "", "", "빈자리", 120, 80, 10, 20, "127.0.0.1", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", null!);

    private static CashVaultShiftSnapshot OpenShift(string staff) =>
        new("shift-" + staff, staff, "2026-11-02T01:00:00Z", 0, 0, 0, [], "", 0, 0, 0, []);

    [Fact]
    public void MemberSittingOnAnAutoHoldClearsTheHoldButKeepsAMemberReservation()
    {
        // On this empty seat, with these flags, the policy places its own automatic hold.
        var held = RestrictedHoursSeatReservationPolicy.Evaluate(EmptySeat("7"), true, true, false, false, Night);
        Assert.True(RestrictedHoursSeatReservationPolicy.IsAutoReserved(held));

        // Once a member sits on the held seat, both the hold and the policy's owned marker are
        // removed.
        var seated = RestrictedHoursSeatReservationPolicy.Evaluate(held with { CurrentUserName = "홍길동", MemberId = "m1" }, true, true, true, false, Night);
        Assert.False(seated.IsReserved);
        Assert.False(RestrictedHoursSeatReservationPolicy.HasOwnedMarker(seated));

        // A seat that was already reserved before the policy ran keeps its reservation when a
        // member sits down.
        var memberReserved = RestrictedHoursSeatReservationPolicy.Evaluate(EmptySeat("8") with { IsReserved = true }, true, true, false, false, Night);
        Assert.True(RestrictedHoursSeatReservationPolicy.Evaluate(memberReserved with { MemberId = "m2" }, true, true, true, false, Night).IsReserved);
    }

    [Fact]
    public void OnShiftWorkersHideOnlyWhatNoneOfThemMaySell()
    {
        var profiles = new Dictionary<string, StaffRosterMemberSnapshot>(StringComparer.OrdinalIgnoreCase)
        {
            ["A"] = new() { StaffName = "A", ExcludedProductCategories = ["주류", "담배"], ExcludedProductIds = ["p1"] },
            ["B"] = new() { StaffName = "B", ExcludedProductCategories = ["주류"], ExcludedProductIds = ["p1", "p2"] }
        };

        // Only A's and B's open shifts count. An item stays hidden only if every on-shift worker
        // excludes it, so "주류" and "p1" remain hidden while "담배" and "p2" do not.
        var context = StaffProductSaleRestrictionPolicy.Resolve(profiles, [OpenShift("A"), OpenShift("B")]);

        Assert.True(context.IsRestricted);
        Assert.Equal(["주류"], context.ExcludedProductCategories);
        Assert.Equal(["p1"], context.ExcludedProductIds);
    }

    [Fact]
    public void AMemberIdReusedAfterRetirementGetsANewExpiryNotice()
    {
        var member = new MemberProfileSnapshot("m1", "남", "홍길동", "", "일반", "성인", "", "", false, "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", MileageBalance: 500);
        var expires = Night.AddDays(10);
        var grant = new MemberMileageGrantSnapshot("g2", "m1", "", 500, 500, expires.ToString("O"), Night.ToString("O"));
        // Notice buckets are the expiry date in the store's time zone, so the deleted notice
        // shares its bucket with the new grant.
        var bucket = TimeZoneInfo.ConvertTimeFromUtc(expires, StaffMealPolicy.StoreZone).ToString("yyyy-MM-dd");
        // The previous holder of m1 had a notice for the same date, marked deleted when m1 was retired.
        var state = new JsonObject
        {
            ["retiredMemberCutoffs"] = new JsonObject { ["M1"] = Night.AddDays(-1).ToString("O") },
            ["mileageExpiryNotices"] = new JsonArray(new JsonObject { ["id"] = "expiry:old", ["memberId"] = "m1", ["bucket"] = bucket, ["memberDeleted"] = true, ["amount"] = 900 })
        };
        // The method is private and static, so it is invoked with a null target, and its arguments
        // are boxed in the order state, member, grants, now.
        var enqueue = typeof(ElbeDexStore).GetMethod("EnqueueRewardMileageExpiryNotices", BindingFlags.NonPublic | BindingFlags.Static)!;

        // The call returns true here. Afterward, exactly one notice lacks memberDeleted: a new one
        // carrying the grant's 500 instead of the old 900, under a different id.
        Assert.True((bool)enqueue.Invoke(null, [state, member, new[] { grant }, Night])!);
        var fresh = Assert.Single(state["mileageExpiryNotices"]!.AsArray(), n => n!["memberDeleted"] is null)!;
        Assert.Equal(500, (int)fresh["amount"]!);
        Assert.NotEqual("expiry:old", (string)fresh["id"]!);
    }
}
