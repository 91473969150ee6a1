/*
 * Evaluates marketing goal criteria against per-match player metrics, and builds those metrics
 * from match JSON for League of Legends and Valorant. The Extract methods first reuse an archived
 * metrics record from the snapshot's detail summary. Otherwise they parse the match JSON, find the
 * tracked player, and fill a ClientMarketingMatchMetrics record plus number, text and boolean stat
 * dictionaries. IsGoalSatisfied then checks goal criteria against such a record, choosing PUBG,
 * Valorant or League normalization and metric definitions from the record's game kind. Exceptions
 * raised while reading the match JSON are caught, and the record comes back with HasMatchData
 * false. The remaining helpers classify League queue ids and pick a display label for the game
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ElbeDex;

public static partial class ClientMarketingEventEvaluator
{
    private static bool IsGoalSatisfied(
        LeagueOfLegendsMarketingEventSnapshot eventItem,
        ClientMarketingMatchMetrics metrics)
    {
        // A goal with no Goals object or a null criteria list is treated the same as one with an
        // empty list.
        IReadOnlyList<LeagueOfLegendsMarketingGoalCriterionSnapshot> criteria = eventItem.Goals?.Criteria ?? Array.Empty<LeagueOfLegendsMarketingGoalCriterionSnapshot>();
        // A goal with no criteria never counts as met, so an empty goal cannot be awarded by
        // accident.
        if (criteria.Count == 0)
        {
            return false;
        }

        bool isValorant = IsValorantGame(metrics.GameKind);
        bool isPubg = IsPubgGame(metrics.GameKind);
        // Every game kind except Valorant takes the strict path, where each criterion must pass.
        // The isPubg test keeps PUBG on that path even if both checks were to match the same game
        // kind.
        if (!isValorant || isPubg)
        {
            return criteria.All(criterion => IsCriterionSatisfied(criterion, metrics));
        }

        // Valorant criteria are grouped by metric; economy weapon/armor targets
        // within one group are alternatives, all other groups must fully match.
        foreach (IGrouping<string, LeagueOfLegendsMarketingGoalCriterionSnapshot> group in criteria.GroupBy(
                     criterion => ValorantMarketingGoalMetrics.Normalize(criterion.Metric),
                     StringComparer.OrdinalIgnoreCase))
        {
            // Example: criteria economy.weapon=A and economy.weapon=B form one group and pass if
            // either A or B is found. Two kills criteria form another group, and both of them must
            // pass.
            if (IsValorantAnyTargetMetric(group.Key))
            {
                // An any-target group fails only when none of its alternatives matches.
                if (!group.Any(criterion => IsCriterionSatisfied(criterion, metrics)))
                {
                    return false;
                }
            }
            else if (!group.All(criterion => IsCriterionSatisfied(criterion, metrics)))
            {
                return false;
            }
        }

        // Reached only when every metric group has passed.
        return true;
    }

    private static bool IsCriterionSatisfied(
        LeagueOfLegendsMarketingGoalCriterionSnapshot criterion,
        ClientMarketingMatchMetrics metrics)
    {
        // The criterion is normalized for the record's game kind before lookup, so the metric name
        // used for the definition and for reading the stat dictionaries is the normalized one, not
        // the raw one from the goal.
        LeagueOfLegendsMarketingGoalCriterionSnapshot normalized = NormalizeGoalCriterionForGame(
            metrics.GameKind,
            criterion);
        LeagueOfLegendsMarketingGoalMetricDefinition? definition = FindGoalMetricDefinition(
            metrics.GameKind,
            normalized.Metric);
        // A metric with no definition for this game kind can never be satisfied, so a criterion
        // meant for another game simply fails.
        if (definition is null)
        {
            return false;
        }

        // Boolean metrics need no target. The criterion passes only when the value exists and is
        // true; a missing value counts as false.
        if (string.Equals(definition.ValueType, "boolean", StringComparison.OrdinalIgnoreCase))
        {
            return metrics.TryGetBoolean(normalized.Metric, out bool isTrue) && isTrue;
        }

        if (string.Equals(definition.ValueType, "text", StringComparison.OrdinalIgnoreCase))
        {
            // League champion-name criteria hold a list of selected ids in TargetText instead of a
            // single name, so they are parsed and matched differently from other text metrics.
            if (IsLeagueOfLegendsGame(metrics.GameKind)
                && string.Equals(normalized.Metric, "champion-name", StringComparison.OrdinalIgnoreCase))
            {
                IReadOnlyList<string> selectedChampionIds = LeagueOfLegendsMarketingChampionCatalog.ParseSelectedIds(normalized.TargetText);
                // Passes when any recorded champion value, trimmed, equals any selected id,
                // ignoring case. An empty selection always fails.
                return selectedChampionIds.Count > 0
                    && metrics.TryGetTextValues(normalized.Metric, out IReadOnlyList<string> championValues)
                    && championValues.Any(value => selectedChampionIds.Any(id => string.Equals(value.Trim(), id, StringComparison.OrdinalIgnoreCase)));
            }

            // A blank target always fails. Otherwise any recorded value equal to the target, with
            // both sides trimmed and case ignored, passes.
            return !string.IsNullOrWhiteSpace(normalized.TargetText)
                && metrics.TryGetTextValues(normalized.Metric, out IReadOnlyList<string> values)
                && values.Any(value => string.Equals(value.Trim(), normalized.TargetText.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // All remaining value types are compared as numbers. A missing number fails instead of
        // being treated as zero.
        if (!metrics.TryGetNumber(normalized.Metric, out double value))
        {
            return false;
        }

        // Both bounds are inclusive. Example: deaths, lower-is-better, target 3, value 3 passes
        // and 4 fails; kills, target 10, value 10 passes.
        return definition.LowerIsBetter
            ? value <= normalized.TargetValue
            : value >= normalized.TargetValue;
    }

    /// <summary>
    /// Names the Valorant metrics whose criteria within a group are alternatives and not
    /// requirements; IsGoalSatisfied reads it per metric group.
    /// </summary>
    private static bool IsValorantAnyTargetMetric(string metric)
    {
        // Normalizes again so the check also works on a raw metric name and not only on a group
        // key.
        string normalized = ValorantMarketingGoalMetrics.Normalize(metric);
        return string.Equals(normalized, "economy.weapon", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "economy.armor", StringComparison.OrdinalIgnoreCase);
    }

    private static LeagueOfLegendsMarketingGoalCriterionSnapshot NormalizeGoalCriterionForGame(
        string? gameKind,
        LeagueOfLegendsMarketingGoalCriterionSnapshot criterion)
    {
        // PUBG is tested before Valorant. Any other game kind, null included, falls through to the
        // League rules.
        return IsPubgGame(gameKind)
            ? MarketingSettingsDefaults.NormalizePubgBattlegroundsGoalCriterion(criterion)
            : IsValorantGame(gameKind)
                ? MarketingSettingsDefaults.NormalizeValorantGoalCriterion(criterion)
                : MarketingSettingsDefaults.NormalizeLeagueOfLegendsGoalCriterion(criterion);
    }

    private static LeagueOfLegendsMarketingGoalMetricDefinition? FindGoalMetricDefinition(
        string? gameKind,
        string? metric)
    {
        // Uses the same game-kind order as NormalizeGoalCriterionForGame, so a criterion is looked
        // up in the same catalog it was normalized for.
        return IsPubgGame(gameKind)
            ? PubgMarketingGoalMetrics.FindDefinition(metric)
            : IsValorantGame(gameKind)
                ? ValorantMarketingGoalMetrics.FindDefinition(metric)
                : LeagueOfLegendsMarketingGoalMetrics.FindDefinition(metric);
    }

    private static string NormalizeGoalMetricForGame(string? gameKind, string? metric)
    {
        // Metric-name counterpart of the two dispatchers above, with the same PUBG, Valorant,
        // League order.
        return IsPubgGame(gameKind)
            ? PubgMarketingGoalMetrics.Normalize(metric)
            : IsValorantGame(gameKind)
                ? ValorantMarketingGoalMetrics.Normalize(metric)
                : LeagueOfLegendsMarketingGoalMetrics.Normalize(metric);
    }

    private static ClientMarketingMatchMetrics ExtractLeagueOfLegendsMatchMetrics(RiotLeagueGameDataSnapshot snapshot)
    {
        // An archived record, when present, is used in place of parsing the match JSON again.
        ClientMarketingMatchMetrics? archived = ReadArchivedMetric(snapshot.CurrentDetailSummary, false);
        if (archived is not null)
        {
            // The identity and status fields are copied from the current snapshot, so the returned
            // record reflects this row even when the archived copy came from an earlier state.
            return archived with
            {
                DataId = snapshot.DataId,
                UserName = snapshot.UserName,
                ProcessingStatus = snapshot.ProcessingStatus
            };
        }

        // The reader hands back the parsed document through an out parameter so that it can be
        // disposed here. The returned record holds only copied primitive and string values and
        // does not depend on the document.
        JsonDocument? retainedDocument = null;
        try
        {
            return ReadLeagueOfLegendsMatchMetrics(snapshot, out retainedDocument);
        }
        finally
        {
            // Runs on every path. The document stays null when the JSON was blank or could not be
            // parsed.
            retainedDocument?.Dispose();
        }
    }

    private static ClientMarketingMatchMetrics ReadLeagueOfLegendsMatchMetrics(
        RiotLeagueGameDataSnapshot snapshot,
        out JsonDocument? document)
    {
        // Assigned first so the out parameter is set on every early return.
        document = null;
        DateTime startedAtUtc = ParseUtc(snapshot.StartedAtUtc);
        DateTime endedAtUtc = ParseUtc(snapshot.EndedAtUtc);
        // The base record carries only snapshot fields. Each failure path below returns it
        // unchanged, with HasMatchData false.
        var metrics = new ClientMarketingMatchMetrics(
            snapshot.DataId,
            snapshot.SessionId,
            snapshot.PcNumber,
            snapshot.UserName,
            snapshot.SummonerPuuid,
            snapshot.SummonerDisplayName,
            snapshot.SummonerGameName,
            snapshot.SummonerTagLine,
            snapshot.RiotMatchId,
            snapshot.ProcessingStatus,
            snapshot.ProcessingMessage,
            snapshot.CompletedNormally,
            startedAtUtc,
            endedAtUtc,
            HasMatchData: false);
        if (string.IsNullOrWhiteSpace(snapshot.RiotMatchDataJson))
        {
            return metrics;
        }

        try
        {
            document = JsonDocument.Parse(snapshot.RiotMatchDataJson);
            JsonElement info;
            // Both the info object and a participants array are needed; without them there is no
            // player data to read.
            if (!TryGetProperty(document.RootElement, "info", out info)
                || !TryGetProperty(info, "participants", out JsonElement participants)
                || participants.ValueKind != JsonValueKind.Array)
            {
                return metrics;
            }

            JsonElement participant = default;
            bool found = false;
            foreach (JsonElement candidate in participants.EnumerateArray())
            {
                string candidatePuuid = GetString(candidate, "puuid");
                string candidateSummonerName = GetString(candidate, "summonerName");
                string candidateGameName = GetString(candidate, "riotIdGameName");
                // Builds gameName#tagLine the way a display name is written. It falls back to the
                // game name alone when the tag is blank, and to the summoner name when there is no
                // game name.
                string candidateDisplayName = string.IsNullOrWhiteSpace(candidateGameName)
                    ? candidateSummonerName
                    : string.IsNullOrWhiteSpace(GetString(candidate, "riotIdTagline"))
                        ? candidateGameName
                        : candidateGameName + "#" + GetString(candidate, "riotIdTagline");
                // Matches by puuid, then display name, then game name. Name comparisons are
                // skipped when the snapshot value is blank, so a blank name never selects a
                // participant. The first match wins.
                if (EqualsIgnoreCase(candidatePuuid, snapshot.SummonerPuuid)
                    || (!string.IsNullOrWhiteSpace(snapshot.SummonerDisplayName) && EqualsIgnoreCase(candidateDisplayName, snapshot.SummonerDisplayName))
                    || (!string.IsNullOrWhiteSpace(snapshot.SummonerGameName) && EqualsIgnoreCase(candidateGameName, snapshot.SummonerGameName)))
                {
                    participant = candidate;
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                return metrics;
            }

            // GetInt is applied to JSON that may lack a key; the values read here default through
            // that helper instead of failing.
            int gameDuration = GetInt(info, "gameDuration");
            int timePlayed = GetInt(participant, "timePlayed");
            // Playing time prefers the participant's own timePlayed, while the match length for
            // remake detection prefers the game's gameDuration. Example: timePlayed 0 and
            // gameDuration 1830 gives 1830 for both, so play-minutes is 30, the truncated value of
            // 30.5.
            int durationSeconds = timePlayed > 0 ? timePlayed : gameDuration;
            int riotLengthSeconds = gameDuration > 0 ? gameDuration : durationSeconds;
            // Creep score counts both lane minions and neutral monsters.
            int minionKills = GetInt(participant, "totalMinionsKilled") + GetInt(participant, "neutralMinionsKilled");
            int queueId = GetInt(info, "queueId");
            string riotGameMode = GetString(info, "gameMode");
            int mapId = GetInt(info, "mapId");
            (int primaryRuneId, int secondaryRuneStyleId) = ExtractLeagueRuneIds(participant);
            var itemIds = new List<int>();
            // Reads item0 through item6. Empty slots, which read as zero or less, are left out, so
            // the list has only real item ids and no gaps.
            for (int index = 0; index <= 6; index++)
            {
                int itemId = GetInt(participant, "item" + index.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (itemId > 0)
                {
                    itemIds.Add(itemId);
                }
            }

            var numberStats = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var textStats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var booleanStats = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // Queue and map are seeded before the participant fields are captured, so a
            // participant key of the same name would replace them.
            numberStats["queueId"] = queueId;
            numberStats["mapId"] = mapId;
            if (!string.IsNullOrWhiteSpace(riotGameMode))
            {
                textStats["gameMode"] = riotGameMode;
            }

            // Captures every scalar field of the participant, including nested objects under
            // dotted keys, so goals can target any raw field by name.
            CaptureRiotParticipantMetricValues(participant, prefix: string.Empty, numberStats, textStats, booleanStats);
            // These two keys are written after the capture, so their computed values win over any
            // raw field with the same key.
            numberStats["creep-score"] = minionKills;
            numberStats["play-minutes"] = (int)(Math.Max(0, durationSeconds) / 60d);
            // Returns a copy of the base record with the match fields filled, leaving the original
            // untouched for the failure paths.
            return metrics with
            {
                HasMatchData = true,
                ChampionName = GetString(participant, "championName"),
                Win = GetBool(participant, "win"),
                Kills = GetInt(participant, "kills"),
                Deaths = GetInt(participant, "deaths"),
                Assists = GetInt(participant, "assists"),
                VisionScore = GetInt(participant, "visionScore"),
                CreepScore = minionKills,
                GoldEarned = GetInt(participant, "goldEarned"),
                DamageDealtToChampions = GetInt(participant, "totalDamageDealtToChampions"),
                DamageTaken = GetInt(participant, "totalDamageTaken"),
                PlayMinutes = (int)(Math.Max(0, durationSeconds) / 60d),
                IsRemake = RiotLeagueGameClassifier.IsLeagueRemakeDurationSeconds(riotLengthSeconds),
                QueueId = queueId,
                RiotGameMode = riotGameMode,
                MapId = mapId,
                ChampionLevel = GetInt(participant, "champLevel"),
                SummonerSpell1Id = GetInt(participant, "summoner1Id"),
                SummonerSpell2Id = GetInt(participant, "summoner2Id"),
                PrimaryRuneId = primaryRuneId,
                SecondaryRuneStyleId = secondaryRuneStyleId,
                ItemIds = itemIds,
                TeamPosition = GetString(participant, "teamPosition"),
                Lane = GetString(participant, "lane"),
                DoubleKills = GetInt(participant, "doubleKills"),
                TripleKills = GetInt(participant, "tripleKills"),
                QuadraKills = GetInt(participant, "quadraKills"),
                PentaKills = GetInt(participant, "pentaKills"),
                NumberStats = numberStats,
                TextStats = textStats,
                BooleanStats = booleanStats
            };
        }
        catch
        {
            // A malformed document or unexpected JSON shape yields the base record without match
            // data instead of an exception.
            return metrics;
        }
    }

    private static (int PrimaryRuneId, int SecondaryRuneStyleId) ExtractLeagueRuneIds(JsonElement participant)
    {
        // A participant with no perks or no styles array gives (0, 0).
        if (!TryGetProperty(participant, "perks", out JsonElement perks)
            || !TryGetProperty(perks, "styles", out JsonElement styles)
            || styles.ValueKind != JsonValueKind.Array)
        {
            return (0, 0);
        }

        int primaryRuneId = 0;
        int secondaryRuneStyleId = 0;
        // Counts the styles seen so far, so only the first two entries of the array are used.
        int indexWithinStyles = 0;
        foreach (JsonElement style in styles.EnumerateArray())
        {
            int styleId = GetInt(style, "style");
            // The first style is the primary tree, the second the secondary tree.
            if (indexWithinStyles == 0)
            {
                primaryRuneId = ExtractFirstLeagueRuneSelectionId(style);
                if (primaryRuneId <= 0)
                {
                    // Fall back to the tree (style) id when no perk selection is present.
                    primaryRuneId = styleId;
                }
            }
            else if (indexWithinStyles == 1)
            {
                // The secondary value prefers the tree id and falls back to its first perk. This
                // is the opposite order from the primary one, which prefers a perk.
                secondaryRuneStyleId = styleId > 0 ? styleId : ExtractFirstLeagueRuneSelectionId(style);
                // Styles after the second are never read.
                break;
            }

            indexWithinStyles++;
        }

        return (primaryRuneId, secondaryRuneStyleId);
    }

    private static int ExtractFirstLeagueRuneSelectionId(JsonElement style)
    {
        // Returns 0 when selections is absent or not an array, which lets callers fall back to the
        // style id.
        if (!TryGetProperty(style, "selections", out JsonElement selections) || selections.ValueKind != JsonValueKind.Array)
        {
            return 0;
        }

        foreach (JsonElement selection in selections.EnumerateArray())
        {
            // Selections without a positive perk id are skipped, so the first valid perk is
            // returned even if earlier entries are empty.
            int perk = GetInt(selection, "perk");
            if (perk > 0)
            {
                return perk;
            }
        }

        return 0;
    }

    private static ClientMarketingMatchMetrics ExtractValorantMatchMetrics(RiotValorantGameDataSnapshot snapshot)
    {
        // Reads the match root under "metadata"; the rawMatchInfo form reads "matchInfo" instead.
        return ExtractValorantMatchMetricsCore(snapshot, rawMatchInfo: false);
    }

    /// <summary>
    /// When sharedDocument is given, the caller owns it and it is read but never disposed here, and
    /// the snapshot JSON is not parsed. Otherwise the JSON is parsed and the document is disposed
    /// in the finally block.
    /// </summary>
    private static ClientMarketingMatchMetrics ExtractValorantMatchMetricsCore(
        RiotValorantGameDataSnapshot snapshot,
        bool rawMatchInfo,
        JsonDocument? sharedDocument = null)
    {
        // Archive-first: reuse metrics already archived in CurrentDetailSummary
        // instead of parsing the raw match JSON.
        ClientMarketingMatchMetrics? archived = ReadArchivedMetric(snapshot.CurrentDetailSummary, false);
        if (archived is not null)
        {
            // As with League, the current snapshot's identity and status replace the archived
            // values.
            return archived with
            {
                DataId = snapshot.DataId,
                UserName = snapshot.UserName,
                ProcessingStatus = snapshot.ProcessingStatus
            };
        }

        DateTime startedAtUtc = ParseUtc(snapshot.StartedAtUtc);
        DateTime endedAtUtc = ParseUtc(snapshot.EndedAtUtc);
        // GameKind is set here so that metrics built from Valorant data are evaluated with the
        // Valorant grouping and definitions in IsGoalSatisfied.
        var metrics = new ClientMarketingMatchMetrics(
            snapshot.DataId,
            snapshot.SessionId,
            snapshot.PcNumber,
            snapshot.UserName,
            snapshot.PlayerPuuid,
            snapshot.PlayerDisplayName,
            snapshot.PlayerGameName,
            snapshot.PlayerTagLine,
            snapshot.RiotMatchId,
            snapshot.ProcessingStatus,
            snapshot.ProcessingMessage,
            snapshot.CompletedNormally,
            startedAtUtc,
            endedAtUtc,
            HasMatchData: false)
        {
            GameKind = "valorant"
        };

        if (string.IsNullOrWhiteSpace(snapshot.RiotMatchDataJson))
        {
            return metrics;
        }

        JsonDocument? owned = null;
        try
        {
            // Only a document parsed here is stored in owned, so only that one is disposed.
            owned = sharedDocument is null
                ? JsonDocument.Parse(snapshot.RiotMatchDataJson)
                : null;
            JsonElement root = (sharedDocument ?? owned!).RootElement;
            // Without a players array there is no tracked player to read, so the base record is
            // returned.
            if (!TryGetProperty(root, "players", out JsonElement players) || players.ValueKind != JsonValueKind.Array)
            {
                return metrics;
            }

                JsonElement player = default;
                bool found = false;
                foreach (JsonElement candidate in players.EnumerateArray())
                {
                    string candidatePuuid = GetString(candidate, "puuid");
                    string candidateGameName = GetString(candidate, "gameName");
                    string candidateTagLine = GetString(candidate, "tagLine");
                    // Unlike the League match, there is no fallback name: a candidate without a
                    // game name gets an empty display name and can then match only by puuid.
                    string candidateDisplayName = string.IsNullOrWhiteSpace(candidateGameName)
                        ? string.Empty
                        : string.IsNullOrWhiteSpace(candidateTagLine)
                            ? candidateGameName
                            : candidateGameName + "#" + candidateTagLine;
                    // Same matching order as League: puuid, then display name, then game name,
                    // with blank snapshot names skipped and the first match winning.
                    if (EqualsIgnoreCase(candidatePuuid, snapshot.PlayerPuuid)
                        || (!string.IsNullOrWhiteSpace(snapshot.PlayerDisplayName) && EqualsIgnoreCase(candidateDisplayName, snapshot.PlayerDisplayName))
                        || (!string.IsNullOrWhiteSpace(snapshot.PlayerGameName) && EqualsIgnoreCase(candidateGameName, snapshot.PlayerGameName)))
                    {
                        player = candidate;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    return metrics;
                }

                // The player's own puuid from the JSON is used for the round scans below, so
                // per-round rows are matched by id even when the player was found by name.
                string playerPuuid = GetString(player, "puuid");
                string playerTeam = GetString(player, "teamId");
                string playerCharacter = GetString(player, "characterId");
                string queueId = string.Empty;
                string gameMode = string.Empty;
                string mapId = string.Empty;
                string mapName = string.Empty;
                long gameLengthMillis = 0;
                // Missing match info leaves queue, mode, map and length empty or zero instead of
                // failing.
                if (TryGetProperty(root, rawMatchInfo ? "matchInfo" : "metadata", out JsonElement matchInfo))
                {
                    queueId = GetString(matchInfo, "queueId");
                    gameMode = GetString(matchInfo, "gameMode");
                    mapId = GetString(matchInfo, "mapId");
                    mapName = GetString(matchInfo, "mapName");
                    gameLengthMillis = GetLong(matchInfo, "gameLengthMillis");
                }

                bool won = false;
                int roundsWon = 0;
                int roundsLost = 0;
                // The player's team supplies the win flag and rounds won. Rounds lost is the
                // highest roundsWon among the other teams. Example: player team 13 and opponent 11
                // gives roundsWon 13 and roundsLost 11. If no team matches, won stays false.
                if (TryGetProperty(root, "teams", out JsonElement teams) && teams.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement team in teams.EnumerateArray())
                    {
                        if (EqualsIgnoreCase(GetString(team, "teamId"), playerTeam))
                        {
                            won = GetBool(team, "won");
                            roundsWon = GetInt(team, "roundsWon");
                        }
                        else
                        {
                            roundsLost = Math.Max(roundsLost, GetInt(team, "roundsWon"));
                        }
                    }
                }

                int score = 0;
                int roundsPlayed = 0;
                int kills = 0;
                int deaths = 0;
                int assists = 0;
                int headshots = 0;
                int bodyshots = 0;
                int legshots = 0;
                int damageDealt = 0;
                int damageTaken = 0;
                int aces = 0;
                int economySamples = 0;
                long playtimeMillis = 0;
                var metricNumberStats = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                var metricTextStats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The win flag is stored as a boolean stat so boolean goals can test it.
                var metricBooleanStats = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                {
                    ["won"] = won
                };
                metricTextStats["queueId"] = queueId;
                metricTextStats["gameMode"] = gameMode;
                metricTextStats["mapId"] = mapId;
                metricTextStats["teamId"] = playerTeam;
                string agentName = GetString(player, "agentName");
                // The agent name is preferred over the character id for the display name, while
                // the raw character id is kept under its own key.
                string championName = string.IsNullOrWhiteSpace(agentName) ? playerCharacter : agentName;
                metricTextStats["characterId"] = playerCharacter;
                metricTextStats["agentName"] = championName;
                if (!string.IsNullOrWhiteSpace(mapName))
                {
                    metricTextStats["mapName"] = mapName;
                }

                // Scalar stats are captured before the fixed keys below are written, so those
                // fixed values override any captured field of the same name.
                if (TryGetProperty(player, "stats", out JsonElement stats))
                {
                    score = GetInt(stats, "score");
                    roundsPlayed = GetInt(stats, "roundsPlayed");
                    kills = GetInt(stats, "kills");
                    deaths = GetInt(stats, "deaths");
                    assists = GetInt(stats, "assists");
                    playtimeMillis = GetLong(stats, "playtimeMillis");
                    CaptureRiotParticipantMetricValues(stats, string.Empty, metricNumberStats, metricTextStats, metricBooleanStats);
                }

                if (TryGetProperty(root, "roundResults", out JsonElement rounds) && rounds.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement round in rounds.EnumerateArray())
                    {
                        if (!TryGetProperty(round, "playerStats", out JsonElement playerStats) || playerStats.ValueKind != JsonValueKind.Array)
                        {
                            continue;
                        }

                        foreach (JsonElement row in playerStats.EnumerateArray())
                        {
                            // Every player's row is scanned, not just the tracked player's,
                            // because damage the player takes is recorded in the attackers' rows.
                            bool isCurrentPlayer = EqualsIgnoreCase(GetString(row, "puuid"), playerPuuid);
                            if (TryGetProperty(row, "damage", out JsonElement damageEvents) && damageEvents.ValueKind == JsonValueKind.Array)
                            {
                                foreach (JsonElement damage in damageEvents.EnumerateArray())
                                {
                                    int amount = GetInt(damage, "damage");
                                    // Damage and shot counts add up only from the player's own
                                    // row.
                                    if (isCurrentPlayer)
                                    {
                                        damageDealt += amount;
                                        headshots += GetInt(damage, "headshots");
                                        bodyshots += GetInt(damage, "bodyshots");
                                        legshots += GetInt(damage, "legshots");
                                    }

                                    // Any event whose receiver is the player counts as damage
                                    // taken, whichever row it appears in.
                                    if (EqualsIgnoreCase(GetString(damage, "receiver"), playerPuuid))
                                    {
                                        damageTaken += amount;
                                    }
                                }
                            }

                            // Kills and economy below are read only from the player's own row.
                            if (!isCurrentPlayer)
                            {
                                continue;
                            }

                            // A round counts as one ace when the player's row lists five or more
                            // kills by the player. Each round adds at most one.
                            if (TryGetProperty(row, "kills", out JsonElement killEvents)
                                && killEvents.ValueKind == JsonValueKind.Array
                                && killEvents.EnumerateArray().Count(kill => EqualsIgnoreCase(GetString(kill, "killer"), playerPuuid)) >= 5)
                            {
                                aces++;
                            }

                            if (TryGetProperty(row, "economy", out JsonElement economy))
                            {
                                int loadoutValue = GetInt(economy, "loadoutValue");
                                int remaining = GetInt(economy, "remaining");
                                int spent = GetInt(economy, "spent");
                                // Each round overwrites these keys, so the stored loadout,
                                // remaining and spent values come from the last round that had
                                // economy data. A zero or missing loadout leaves the earlier value
                                // in place.
                                if (loadoutValue > 0)
                                {
                                    metricNumberStats["economy.loadoutValue"] = loadoutValue;
                                }

                                metricNumberStats["economy.remaining"] = remaining;
                                metricNumberStats["economy.spent"] = spent;
                                string weapon = GetString(economy, "weapon");
                                string armor = GetString(economy, "armor");
                                if (!string.IsNullOrWhiteSpace(weapon))
                                {
                                    // The plain key holds the latest round's weapon. The call
                                    // below also records it together with the current sample
                                    // count, so all rounds' weapons can be matched by the
                                    // any-target goals.
                                    metricTextStats["economy.weapon"] = weapon;
                                    AddTextStatValue(metricTextStats, "economy.weapon", economySamples, weapon);
                                }

                                if (!string.IsNullOrWhiteSpace(armor))
                                {
                                    metricTextStats["economy.armor"] = armor;
                                    AddTextStatValue(metricTextStats, "economy.armor", economySamples, armor);
                                }

                                // Counts every round with an economy object, including rounds
                                // without a weapon or armor, and is passed to the calls above.
                                economySamples++;
                            }
                        }
                    }
                }

                // Player playtime is preferred, falling back to the game length. Example:
                // playtimeMillis 2,345,000 gives 39.08, which is truncated to 39 minutes. A
                // negative game length counts as zero.
                int mins = playtimeMillis > 0 ? (int)(playtimeMillis / 60000d) : (int)(Math.Max(0, gameLengthMillis) / 60000d);
                int shots = headshots + bodyshots + legshots;
                // Headshot rate is a percentage of all hits, rounded to two decimals. Example: 12
                // head, 30 body and 8 leg shots give 12 of 50, which is 24.0. With no hits it is
                // 0, so there is no division by zero.
                double headshotRate = shots > 0 ? Math.Round((headshots * 100d) / shots, 2) : 0;
                metricNumberStats["kills"] = kills;
                metricNumberStats["game-mission-aces"] = aces;
                metricNumberStats["deaths"] = deaths;
                metricNumberStats["assists"] = assists;
                metricNumberStats["score"] = score;
                metricNumberStats["headshots"] = headshots;
                metricNumberStats["bodyshots"] = bodyshots;
                metricNumberStats["legshots"] = legshots;
                metricNumberStats["headshotRate"] = headshotRate;
                metricNumberStats["damageMade"] = damageDealt;
                metricNumberStats["damageReceived"] = damageTaken;
                metricNumberStats["play-minutes"] = mins;
                metricNumberStats["roundsPlayed"] = roundsPlayed;
                metricNumberStats["roundsWon"] = roundsWon;
                metricNumberStats["roundsLost"] = roundsLost;
                // Ability casts are captured with an abilityCasts prefix, so their keys cannot
                // collide with the plain stat keys written above.
                if (TryGetProperty(player, "abilityCasts", out JsonElement valorantAbilityCasts))
                {
                    CaptureRiotParticipantMetricValues(valorantAbilityCasts, prefix: "abilityCasts", metricNumberStats, metricTextStats, metricBooleanStats);
                }

                // The shared record fields are filled from Valorant values: VisionScore carries
                // the headshot count, CreepScore the combat score, and GoldEarned is zero.
                return metrics with
                {
                    HasMatchData = true,
                    ChampionName = string.IsNullOrWhiteSpace(championName) ? "-" : championName,
                    Win = won,
                    Kills = kills,
                    Deaths = deaths,
                    Assists = assists,
                    VisionScore = headshots,
                    CreepScore = score,
                    GoldEarned = 0,
                    DamageDealtToChampions = damageDealt,
                    DamageTaken = damageTaken,
                    PlayMinutes = mins,
                    RiotGameMode = string.IsNullOrWhiteSpace(queueId) ? gameMode : queueId,
                    NumberStats = metricNumberStats,
                    TextStats = metricTextStats,
                    BooleanStats = metricBooleanStats
                };
        }
        catch
        {
            // Any failure while reading yields the base record without match data.
            return metrics;
        }
        finally
        {
            // Disposes only a document parsed in this call; a shared one is left to its owner.
            owned?.Dispose();
        }
    }

    private static void CaptureRiotParticipantMetricValues(
        JsonElement element,
        string prefix,
        IDictionary<string, double> numberStats,
        IDictionary<string, string> textStats,
        IDictionary<string, bool> booleanStats)
    {
        // Only objects are walked. Arrays, nulls and scalars passed at the top level add nothing.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (JsonProperty property in element.EnumerateObject())
        {
            // Nested keys are joined with dots. Example: prefix "abilityCasts" and property
            // "grenadeCasts" give "abilityCasts.grenadeCasts".
            string key = string.IsNullOrWhiteSpace(prefix) ? property.Name : prefix + "." + property.Name;
            JsonElement value = property.Value;
            switch (value.ValueKind)
            {
                // Numbers that do not fit a double are skipped. Later writes to the same key
                // overwrite earlier ones.
                case JsonValueKind.Number when value.TryGetDouble(out double number):
                    numberStats[key] = number;
                    break;
                case JsonValueKind.String:
                    string text = value.GetString();
                    // Blank strings are dropped and the others are stored trimmed.
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        textStats[key] = text.Trim();
                    }

                    break;
                case JsonValueKind.True:
                    // Booleans are also stored as 1 or 0 in the number stats, so a numeric goal
                    // can test them.
                    booleanStats[key] = true;
                    numberStats[key] = 1d;
                    break;
                case JsonValueKind.False:
                    booleanStats[key] = false;
                    numberStats[key] = 0d;
                    break;
                case JsonValueKind.Object:
                    // Recurses with the current key as the prefix, so deeper objects build longer
                    // dotted keys.
                    CaptureRiotParticipantMetricValues(value, key, numberStats, textStats, booleanStats);
                    break;
            }
        }
    }

    /// <summary>
    /// A queue is ranked when it is in either the solo/duo set or the flex set.
    /// </summary>
    private static bool IsLeagueOfLegendsRankedQueue(int queueId) =>
        IsLeagueOfLegendsSoloDuoRankedQueue(queueId) || IsLeagueOfLegendsFlexRankedQueue(queueId);

    private static bool IsLeagueOfLegendsSoloDuoRankedQueue(int queueId) =>
        queueId is 4 or 420;

    private static bool IsLeagueOfLegendsFlexRankedQueue(int queueId) =>
        queueId is 6 or 42 or 410 or 440;

    private static bool IsLeagueOfLegendsNormalQueue(int queueId) =>
        queueId is 2 or 14 or 400 or 430 or 480 or 490;

    /// <summary>
    /// ARAM is recognized either by queue id or by the game mode text, so a queue id missing from
    /// the list still matches when the mode says ARAM.
    /// </summary>
    private static bool IsLeagueOfLegendsAramQueue(ClientMarketingMatchMetrics metrics) =>
        metrics.QueueId is 65 or 100 or 450 or 720 or 2400
        || string.Equals(metrics.RiotGameMode, "ARAM", StringComparison.OrdinalIgnoreCase);

    private static string ResolveLeagueOfLegendsGameModeDisplayName(ClientMarketingMatchMetrics metrics)
    {
        // A record without match data has no queue to classify.
        if (!metrics.HasMatchData)
        {
            return "-";
        }

        // A queue id of zero is labeled as a custom game as well, the same as the CUSTOM_GAME
        // mode.
        if (metrics.QueueId == 0 || string.Equals(metrics.RiotGameMode, "CUSTOM_GAME", StringComparison.OrdinalIgnoreCase))
        {
            return "사용자게임";
        }

        if (IsLeagueOfLegendsSoloDuoRankedQueue(metrics.QueueId))
        {
            return "솔로/듀오랭크";
        }

        if (IsLeagueOfLegendsFlexRankedQueue(metrics.QueueId))
        {
            return "자유랭크";
        }

        // ARAM is checked before the normal queues, so a game whose mode is ARAM gets the ARAM
        // label even if its queue id is in the normal list.
        if (IsLeagueOfLegendsAramQueue(metrics))
        {
            return "칼바람";
        }

        if (IsLeagueOfLegendsNormalQueue(metrics.QueueId))
        {
            return "일반";
        }

        // Unknown queues show the raw game mode, or "-" when that is blank.
        return string.IsNullOrWhiteSpace(metrics.RiotGameMode) ? "-" : metrics.RiotGameMode;
    }
}
