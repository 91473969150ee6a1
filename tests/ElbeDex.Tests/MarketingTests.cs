/*
 * Tests the client-side marketing evaluator, the summarizing of old game records, the League
 * classifier and reward-log changes, all on hand-built League and PUBG records. The League helper
 * builds a Riot match payload whose own participant is matched by the puuid "P-"+user, so stats
 * must come from that participant and not the other one. KillEvent is the shared kill-goal event.
 * The mission tests copy it with `with`, clear its goals and rewards and attach a GameMission, so
 * the ladder and rank cases keep its event window.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ElbeDex;
using Xunit;

public class MarketingTests
{
    /// <summary>
    /// Fixed UTC instant that every game starts from. Tests shift it by minutes or days to put
    /// games into different periods, or before or after consent.
    /// </summary>
    private static readonly DateTime Start = new(2026, 11, 2, 3, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// One kill criterion of 5 and a 500-point mileage reward. In the first test a game with 6
    /// kills completes it and a game with 4 does not.
    /// </summary>
    private static readonly LeagueOfLegendsMarketingEventSnapshot KillEvent = new(
        "e1", true, "all", "킬 미션", "", "2026-11-01", "2026-11-30",
        new LeagueOfLegendsMarketingGoalSnapshot(Criteria: [new("kills", 5)]),
        [new(1, "mileage", "마일리지", 500, MileageAmount: 500)]);

    /// <summary>
    /// Builds a processed League record for member `user` with `kills` kills, 2 deaths, 7 assists
    /// and 150 CS over 1800 seconds. `mode` lets the TFT case swap the game mode.
    /// </summary>
    private static RiotLeagueGameDataSnapshot League(string id, string user, DateTime start, int kills, string mode = "CLASSIC")
    {
        // Riot timestamps are Unix milliseconds. The end adds 1,800,000 ms, which is the same 30
        // minutes as gameDuration and as the snapshot's own end time.
        var ms = new DateTimeOffset(start).ToUnixTimeMilliseconds();
        var json = new JsonObject
        {
            ["metadata"] = new JsonObject { ["matchId"] = "KR_" + id },
            ["info"] = new JsonObject
            {
                ["gameStartTimestamp"] = ms, ["gameEndTimestamp"] = ms + 1_800_000, ["gameDuration"] = 1800,
                ["queueId"] = 420, ["gameMode"] = mode,
                ["participants"] = new JsonArray(
                    new JsonObject { ["puuid"] = "other", ["championName"] = "Lux", ["kills"] = 1 },
                    new JsonObject { ["puuid"] = "P-" + user, ["championName"] = "Ahri", ["win"] = true, ["kills"] = kills, ["deaths"] = 2, ["assists"] = 7, ["totalMinionsKilled"] = 150 })
            }
        }.ToJsonString();
        // The snapshot's puuid "P-"+user matches the member's participant in the payload. Its
        // status is "processed"; one test overrides it to "pending".
        return new(id, "s" + id, "st", "store", "", "01", "m", user, "P-" + user, "Game", "KR1", "Game#KR1", [],
            start.ToString("O"), start.AddMinutes(30).ToString("O"), true, "", "KR_" + id, json, "processed", "",
            start.ToString("O"), start.AddMinutes(31).ToString("O"));
    }

    [Fact]
    public void LeagueTabCountsGoalAndShowsRecord()
    {
        // The record text reads 6/2/7 from the member's participant, not from the other player
        // with 1 kill, and renders 1800 s as 30분.
        var tab = ClientMarketingEventEvaluator.BuildLeagueOfLegendsTab("member1", [KillEvent], [League("1", "member1", Start, 6)], DateTime.Now);
        Assert.True(tab.Events[0].IsCompleted);
        Assert.Equal("KDA 6/2/7 · CS 150 · 30분", tab.GameRecords![0].StatText);
        Assert.False(ClientMarketingEventEvaluator.BuildLeagueOfLegendsTab("member1", [KillEvent], [League("1", "member1", Start, 4)], DateTime.Now).Events[0].IsCompleted);
    }

    [Fact]
    public void OldGameDetailIsSummarizedAndStillCounts()
    {
        var record = League("1", "member1", Start, 6);
        // Five days after the game, the same instance comes back untouched. At fifty days, a copy
        // with the raw match JSON emptied comes back instead.
        Assert.Same(record, ClientMarketingEventEvaluator.SummarizeGameDetails(record, Start.AddDays(5)));
        var slim = ClientMarketingEventEvaluator.SummarizeGameDetails(record, Start.AddDays(50));
        Assert.Empty(slim.RiotMatchDataJson);
        // Round-trips the slim record through camel-case JSON with the summary resolver. The goal
        // and the legacy reward below must still count from whatever survives that trip.
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, TypeInfoResolver = GameDetailSummaryStorage.CreateResolver() };
        var stored = JsonSerializer.Deserialize<RiotLeagueGameDataSnapshot>(JsonSerializer.Serialize(slim, options), options)!;
        Assert.True(ClientMarketingEventEvaluator.BuildLeagueOfLegendsTab("member1", [KillEvent], [stored], DateTime.Now).Events[0].IsCompleted);
        // Consent one hour before the game lets the summarized record earn exactly one legacy
        // reward, evaluated a day after the game.
        Assert.Single(ClientMarketingEventEvaluator.EvaluateLegacyGameMissionRewards("league-of-legends", KillEvent, Start.AddDays(1), [stored],
            consentCutoffs: new Dictionary<string, DateTime> { ["member1"] = Start.AddHours(-1) }));
    }

    [Fact]
    public void SummarizedPubgReplayStaysConfirmed()
    {
        var local = """{"matchId":"M1","shard":"steam","gameMode":"squad","mapName":"Erangel","recordUserId":"acc1","players":[{"playerId":"acc1","name":"pl","kills":3,"damageDealt":250.4,"winPlace":1,"timeSurvived":1700,"deathType":"alive"}]}""";
        var pubg = new PubgGameDataSnapshot("p1", "sp1", "st", "store", "", "02", "m", "member1", "pl", "steam", "acc1", "", "", "",
            Start.ToString("O"), Start.AddMinutes(30).ToString("O"), true, local, "M1", "", "processed", "", Start.ToString("O"), Start.AddMinutes(40).ToString("O"));
        var slim = ClientMarketingEventEvaluator.SummarizeGameDetails(pubg, Start.AddDays(50));
        // Even with the local replay JSON emptied, the record still passes the confirmed-replay
        // check. Its text renders 250.4 damage as 250 and 1700 s survived as 28 minutes (1700 / 60
        // = 28.3).
        Assert.Empty(slim.LocalGameDataJson);
        Assert.True(PubgSubmissionRules.IsConfirmedLocalReplayGameData(slim));
        Assert.Equal("킬 3 · 딜 250 · 생존 28분", ClientMarketingEventEvaluator.BuildPubgRecordTab("member1", [], [slim], DateTime.Now).GameRecords![0].StatText);
    }

    [Fact]
    public void LegacyRewardNeedsConsentBeforeTheGame()
    {
        // Consent given ten minutes after the game started is too late, so no reward is proposed.
        // Compare the one-hour-earlier cutoff in the summarized test.
        var late = new Dictionary<string, DateTime> { ["member1"] = Start.AddMinutes(10) };
        Assert.Empty(ClientMarketingEventEvaluator.EvaluateLegacyGameMissionRewards("league-of-legends", KillEvent, Start.AddDays(1), [League("1", "member1", Start, 6)], consentCutoffs: late));
    }

    [Fact]
    public void DailyMissionGrantsTierInThePeriodOfTheGame()
    {
        // Daily ladder mission with a single tier at 5 kills that pays 100 mileage.
        var mission = KillEvent with
        {
            Goals = null,
            Rewards = null,
            GameMission = new("ladder", "day", "kills", [new("tier-1", 5, [new(1, "mileage", "m", 100, MileageAmount: 100)])])
        };
        // member1 gets 6 kills on Start's day and member2 only 2 on the next day. Both consented a
        // day before Start.
        var periods = ClientMarketingEventEvaluator.PrepareGameMissionRecords("league-of-legends",
                [League("1", "member1", Start, 6), League("2", "member2", Start.AddDays(1), 2)])
            .EvaluatePeriods(mission, Start.AddDays(2), new Dictionary<string, DateTime> { ["member1"] = Start.AddDays(-1), ["member2"] = Start.AddDays(-1) });
        // There is one period per day, from the event's start day through the day of the
        // evaluation instant. Index 1 is Start's day, and index 2 is the next day, where member2's
        // 2 kills stay below the tier.
        Assert.Equal(["2026-11-01", "2026-11-02", "2026-11-03", "2026-11-04"], periods.Select(p => p.PeriodKey));
        Assert.Equal("member1", Assert.Single(periods[1].GrantCandidates).MemberId);
        Assert.Empty(periods[2].GrantCandidates);
    }

    [Fact]
    public void DailyMissionCountsAMemberWhoPlayedOnAnEarlierDay()
    {
        var mission = KillEvent with
        {
            Goals = null,
            Rewards = null,
            GameMission = new("ladder", "day", "kills", [new("tier-1", 5, [new(1, "mileage", "m", 100, MileageAmount: 100)])])
        };
        var periods = ClientMarketingEventEvaluator.PrepareGameMissionRecords("league-of-legends",
                [League("1", "member1", Start, 6), League("2", "member1", Start.AddDays(1), 6)])
            .EvaluatePeriods(mission, Start.AddDays(2));
        // Reaching the tier on an earlier day does not stop member1 on the next day. The new day's
        // candidate points at that day's game, "2".
        Assert.Equal("2", Assert.Single(periods[2].GrantCandidates).SourceDataId);
    }

    [Fact]
    public void RankMissionCountsGamesTowardTheMinimum()
    {
        var mission = KillEvent with
        {
            Goals = null,
            Rewards = null,
            GameMission = new("rank", "event", Ranking: new("games", MinimumGames: 2, Prizes: [new(1, [new(1, "mileage", "m", 100, MileageAmount: 100)])]))
        };
        // member1 plays two games, so it reaches MinimumGames 2 and takes rank 1. member2 has a
        // single game, so it is not rank-eligible.
        var period = Assert.Single(ClientMarketingEventEvaluator.PrepareGameMissionRecords("league-of-legends",
                [League("1", "member1", Start, 6), League("2", "member1", Start.AddDays(1), 3), League("3", "member2", Start, 9)])
            .EvaluatePeriods(mission, Start.AddDays(2)));
        Assert.Equal(["member1"], period.Members.Where(m => m.Rank == 1).Select(m => m.MemberId));
        Assert.False(period.Members.Single(m => m.MemberId == "member2").IsRankEligible);
    }

    [Fact]
    public void RankMissionProposesPrizesOnceThePeriodEnds()
    {
        var mission = KillEvent with
        {
            Goals = null,
            Rewards = null,
            GameMission = new("rank", "event", Ranking: new("kills", Prizes: [new(1, [new(1, "mileage", "m", 100, MileageAmount: 100)])]))
        };
        var records = new List<RiotLeagueGameDataSnapshot> { League("1", "member1", Start, 6) };
        // Evaluated 40 days after Start, which is past the event's end, the single event-long
        // period proposes member1's prize.
        var ended = Assert.Single(ClientMarketingEventEvaluator.PrepareGameMissionRecords("league-of-legends", records).EvaluatePeriods(mission, Start.AddDays(40)));
        Assert.Equal("member1", Assert.Single(ended.GrantCandidates).MemberId);
        // Adding a still-pending record for another member leaves the ended period with no grant
        // candidates at all.
        records.Add(League("2", "member2", Start, 1) with { ProcessingStatus = "pending" });
        Assert.Empty(Assert.Single(ClientMarketingEventEvaluator.PrepareGameMissionRecords("league-of-legends", records).EvaluatePeriods(mission, Start.AddDays(40))).GrantCandidates);
    }

    [Fact]
    public void TeamfightTacticsIsNotLeague()
    {
        Assert.False(RiotLeagueGameClassifier.IsAllowedLeagueGameData(League("1", "member1", Start, 1, "TFT")));
        Assert.True(RiotLeagueGameClassifier.IsAllowedLeagueGameData(League("1", "member1", Start, 1)));
    }

    [Fact]
    public void RetractTakesBackOnlyGrantedLogsOnce()
    {
        // Log l1 is "done" and l2 is "wait". The same state object is reused, so the second
        // retract sees the change made by the first.
        var state = new JsonObject { ["logs"] = new JsonArray(new JsonObject { ["id"] = "l1", ["status"] = "done" }, new JsonObject { ["id"] = "l2", ["status"] = "wait" }) };
        // The first retract of a done log asks for the mileage to be recalled; repeating it on the
        // same log does not ask again.
        Assert.True(RewardMarketingRules.ChangeLog(state, "retract", "l1", Start)["needsMileageRecall"]!.GetValue<bool>());
        Assert.False(RewardMarketingRules.ChangeLog(state, "retract", "l1", Start)["needsMileageRecall"]!.GetValue<bool>());
        // Retracting a log that is still waiting is a conflict, not a no-op.
        Assert.Throws<RewardMarketingConflictException>(() => RewardMarketingRules.ChangeLog(state, "retract", "l2", Start));
    }
}
