/*
 * Checks League, Valorant and PUBG match records against a stored snapshot and gives the metric
 * its official start and end times, plus the player's damage for PUBG. Every failed check returns
 * a copy of the metric with HasMatchData false instead of throwing. The Valorant and PUBG entry
 * points first prefer an archived summary. Otherwise they parse the JSON once and hand that
 * document to a Core method, which reuses it or parses its own and disposes only what it created.
 * League and Valorant times both pass through ApplyGameMissionOfficialTimes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex
{
    public static partial class ClientMarketingEventEvaluator
    {
        /// <summary>
        /// Works on a League document the caller has already parsed. JSON, range, overflow and
        /// non-array errors are caught, so a malformed document reads as no match data rather than
        /// an exception.
        /// </summary>
        private static ClientMarketingMatchMetrics ValidateOfficialLeagueGameMissionMetrics(RiotLeagueGameDataSnapshot snapshot, ClientMarketingMatchMetrics metric, JsonElement root)
        {
            try
            {
                if (!TryGetProperty(root, "info", out var info))
                {
                    return metric with { HasMatchData = false };
                }

                // The participant check runs only when the snapshot has a summoner PUUID; with a
                // blank PUUID, any document with an info object passes this step. A participants
                // value that is not an array makes EnumerateArray throw InvalidOperationException,
                // which the catch turns into no match data.
                if (!string.IsNullOrWhiteSpace(snapshot.SummonerPuuid)
                    && (!TryGetProperty(info, "participants", out var participants)
                        || !participants.EnumerateArray().Any(player => EqualsIgnoreCase(GetString(player, "puuid"), snapshot.SummonerPuuid))))
                {
                    return metric with { HasMatchData = false };
                }

                // Rejects on a missing metadata object, a matchId unequal to RiotMatchId, the
                // local PC-cafe dataVersion, or a pcCafe envelope whose source is the local League
                // API. The first test short-circuits, so metadata is read afterwards only when it
                // exists.
                if (!(TryGetProperty(root, "metadata", out var metadata)
                        && GameMissionOfficialIdMatches(GetString(metadata, "matchId"), snapshot.RiotMatchId))
                    || string.Equals(GetString(metadata, "dataVersion"), "pc-cafe-local-league-v1", StringComparison.OrdinalIgnoreCase)
                    || (TryGetProperty(root, "pcCafe", out var pcCafeEnvelope)
                        && string.Equals(GetString(pcCafeEnvelope, "source"), "league-local-api", StringComparison.OrdinalIgnoreCase)))
                {
                    return metric with { HasMatchData = false };
                }

                // gameCreation is the fallback when gameStartTimestamp reads as zero or less.
                var start = GetLong(info, "gameStartTimestamp");
                if (start <= 0)
                {
                    start = GetLong(info, "gameCreation");
                }
                var end = GetLong(info, "gameEndTimestamp");
                // gameDuration is multiplied by 1000 to fit millisecond timestamps: start
                // 1,700,000,000,000 with duration 1800.5 gives end 1,700,001,800,500. The checked
                // context turns an overflowing cast or sum into a caught OverflowException.
                if (end <= 0 && start > 0 && GetDouble(info, "gameDuration") > 0)
                {
                    end = checked(start + (long)(GetDouble(info, "gameDuration") * 1000d));
                }
                // Runs only when both start fields are unusable but an end exists, so start
                // becomes end minus the duration in milliseconds.
                if (start <= 0 && end > 0 && GetDouble(info, "gameDuration") > 0)
                {
                    start = checked(end - (long)(GetDouble(info, "gameDuration") * 1000d));
                }

                // Millisecond values outside DateTimeOffset's range throw
                // ArgumentOutOfRangeException inside this call and land in the catch below.
                return ApplyGameMissionOfficialTimes(metric, start, end);
            }
            catch (Exception ex) when (ex is JsonException or ArgumentOutOfRangeException or OverflowException or InvalidOperationException)
            {
                return metric with { HasMatchData = false };
            }
        }

        /// <summary>
        /// A summary that ReadArchivedMetric accepts wins outright. Only DataId, UserName and
        /// ProcessingStatus are replaced from the snapshot, and no match JSON is parsed.
        /// </summary>
        private static ClientMarketingMatchMetrics ExtractOfficialValorantGameMissionMetrics(RiotValorantGameDataSnapshot snapshot)
        {
            var archivedMetric = ReadArchivedMetric(snapshot.CurrentDetailSummary, trustedSummary: true);
            if (archivedMetric != null)
            {
                return archivedMetric with
                {
                    DataId = snapshot.DataId,
                    UserName = snapshot.UserName,
                    ProcessingStatus = snapshot.ProcessingStatus
                };
            }

            JsonDocument? doc = null;
            try
            {
                var usedRawMatchInfo = false;
                try
                {
                    doc = JsonDocument.Parse(snapshot.RiotMatchDataJson);
                    // Only documents with matchInfo but no metadata are handled here. Any other
                    // document goes to the core unchanged, with usedRawMatchInfo false.
                    if (!TryGetProperty(doc.RootElement, "metadata", out var metadata)
                        && TryGetProperty(doc.RootElement, "matchInfo", out metadata))
                    {
                        if (!snapshot.RiotMatchDataJson.Contains("\\u", StringComparison.Ordinal))
                        {
                            var propertyNames = new HashSet<string>(StringComparer.Ordinal);
                            usedRawMatchInfo = true;
                            foreach (var property in doc.RootElement.EnumerateObject())
                            {
                                if (!propertyNames.Add(property.Name))
                                {
                                    usedRawMatchInfo = false;
                                    break;
                                }
                            }
                        }

                        if (!usedRawMatchInfo)
                        {
                            // Copies matchInfo into a new metadata property, reserializes it, and
                            // replaces both the snapshot's JSON and the parsed document. The old
                            // document is disposed first, so doc owns a single instance.
                            var root = JsonNode.Parse(snapshot.RiotMatchDataJson);
                            root!["metadata"] = JsonNode.Parse(metadata.GetRawText());
                            snapshot = snapshot with { RiotMatchDataJson = root.ToJsonString() };
                            doc.Dispose();
                            doc = JsonDocument.Parse(snapshot.RiotMatchDataJson);
                        }
                    }
                }
                catch (JsonException)
                {
                    // After a parse failure the core runs without a shared document, on whatever
                    // JSON the snapshot holds at that point.
                    doc?.Dispose();
                    doc = null;
                }

                return ExtractOfficialValorantGameMissionMetricsCore(snapshot, usedRawMatchInfo, doc);
            }
            finally
            {
                // Disposes whichever document ended in doc, including a reparsed one; the core
                // never disposes a shared document.
                doc?.Dispose();
            }
        }

        /// <summary>
        /// When sharedDocument is null, the JSON is parsed here and disposed in finally.
        /// </summary>
        private static ClientMarketingMatchMetrics ExtractOfficialValorantGameMissionMetricsCore(RiotValorantGameDataSnapshot snapshot, bool rawMatchInfo, JsonDocument? sharedDocument)
        {
            // With a PUUID present, ExtractValorantMatchMetricsCore receives blank game and
            // display names. The snapshot's real names are written back onto its result right
            // after.
            var identityMetric = string.IsNullOrWhiteSpace(snapshot.PlayerPuuid)
                ? snapshot
                : snapshot with { PlayerGameName = "", PlayerDisplayName = "" };
            var metric = ExtractValorantMatchMetricsCore(identityMetric, rawMatchInfo, sharedDocument)
                with
                {
                    PlayerDisplayName = snapshot.PlayerDisplayName,
                    PlayerGameName = snapshot.PlayerGameName
                };
            if (!metric.HasMatchData)
            {
                return metric;
            }

            JsonDocument? owned = null;
            try
            {
                owned = sharedDocument is null ? JsonDocument.Parse(snapshot.RiotMatchDataJson) : null;
                var root = (sharedDocument ?? owned)!.RootElement;
                if (!string.IsNullOrWhiteSpace(snapshot.PlayerPuuid))
                {
                    // A PUUID absent from the players array clears HasMatchData; a blank PUUID
                    // skips this test.
                    if (!TryGetProperty(root, "players", out var players)
                        || !players.EnumerateArray().Any(player => EqualsIgnoreCase(
                            GetString(player, "puuid"), snapshot.PlayerPuuid)))
                    {
                        return metric with { HasMatchData = false };
                    }
                }

                // Identity is read from matchInfo when it was used in place, otherwise from
                // metadata, which after a rewrite is a copy of matchInfo.
                if (TryGetProperty(root, rawMatchInfo ? "matchInfo" : "metadata", out var identity))
                {
                    var providerId = GetString(identity, "matchId");
                    if (string.IsNullOrWhiteSpace(providerId))
                    {
                        // Falls back to the lowercase matchid key when matchId is blank.
                        providerId = GetString(identity, "matchid");
                    }
                    if (!GameMissionOfficialIdMatches(providerId, snapshot.RiotMatchId))
                    {
                        return metric with { HasMatchData = false };
                    }
                    var start = GetLong(identity, "gameStartMillis");
                    var duration = GetLong(identity, "gameLengthMillis");
                    // End is start plus gameLengthMillis, e.g. 1,000,000 + 2,400,000 = 3,400,000.
                    // If either value is non-positive, 0 is passed and
                    // ApplyGameMissionOfficialTimes rejects the metric.
                    return ApplyGameMissionOfficialTimes(metric, start, start > 0 && duration > 0
                        ? checked(start + duration)
                        : 0);
                }
                return metric with { HasMatchData = false };
            }
            catch (Exception ex) when (ex is JsonException or ArgumentOutOfRangeException or OverflowException or InvalidOperationException)
            {
                return metric with { HasMatchData = false };
            }
            finally
            {
                owned?.Dispose();
            }
        }

        /// <summary>
        /// Blank ids never match, not even two blanks.
        /// </summary>
        private static bool GameMissionOfficialIdMatches(string? providerId, string? recordId)
        {
            return !string.IsNullOrWhiteSpace(providerId)
                && !string.IsNullOrWhiteSpace(recordId)
                && EqualsIgnoreCase(providerId, recordId);
        }

        /// <summary>
        /// Both millisecond values must be positive, and the start must be strictly earlier than
        /// the end; equal times are rejected. Range errors from FromUnixTimeMilliseconds are left
        /// to the callers' catch blocks.
        /// </summary>
        private static ClientMarketingMatchMetrics ApplyGameMissionOfficialTimes(ClientMarketingMatchMetrics metric, long startMillis, long endMillis)
        {
            if (startMillis <= 0 || endMillis <= 0)
            {
                return metric with { HasMatchData = false };
            }
            var ended = DateTimeOffset.FromUnixTimeMilliseconds(endMillis).UtcDateTime;
            var started = DateTimeOffset.FromUnixTimeMilliseconds(startMillis).UtcDateTime;
            return started < ended
                ? metric with { StartedAtUtc = started, EndedAtUtc = ended }
                : metric with { HasMatchData = false };
        }

        /// <summary>
        /// An archived summary is preferred, as for Valorant. Without official match JSON, the
        /// processed local replay path decides instead.
        /// </summary>
        private static ClientMarketingMatchMetrics ExtractOfficialPubgGameMissionMetrics(PubgGameDataSnapshot snapshot)
        {
            var archivedMetric = ReadArchivedMetric(snapshot.CurrentDetailSummary, trustedSummary: true);
            if (archivedMetric != null)
            {
                return archivedMetric with
                {
                    DataId = snapshot.DataId,
                    UserName = snapshot.UserName,
                    ProcessingStatus = snapshot.ProcessingStatus
                };
            }
            if (string.IsNullOrWhiteSpace(snapshot.PubgMatchDataJson))
            {
                return ExtractProcessedPubgReplayGameMissionMetrics(snapshot);
            }
            JsonDocument? doc = null;
            try
            {
                try
                {
                    // A parse failure leaves doc null. If the base extraction still reports match
                    // data, the core's own parse then fails into its catch.
                    doc = JsonDocument.Parse(snapshot.PubgMatchDataJson);
                }
                catch (JsonException)
                {
                }

                return ExtractOfficialPubgGameMissionMetricsCore(snapshot, doc);
            }
            finally
            {
                doc?.Dispose();
            }
        }

        private static ClientMarketingMatchMetrics ExtractOfficialPubgGameMissionMetricsCore(PubgGameDataSnapshot snapshot, JsonDocument? sharedDocument)
        {
            // The base extraction receives a copy with LocalGameDataJson blanked, so local replay
            // data never reaches the official result.
            var metric = ExtractPubgMatchMetricsCore(
                snapshot with { LocalGameDataJson = "" },
                sharedDocument);
            if (!metric.HasMatchData)
            {
                return metric;
            }

            JsonDocument? owned = null;
            try
            {
                owned = sharedDocument is null
                    ? JsonDocument.Parse(snapshot.PubgMatchDataJson)
                    : null;
                var root = (sharedDocument ?? owned)!.RootElement;

                // Requires a data object whose id matches PubgMatchId, with attributes holding a
                // parseable createdAt and a positive duration. Any miss clears HasMatchData.
                if (TryGetProperty(root, "data", out var data))
                {
                    if (!GameMissionOfficialIdMatches(GetString(data, "id"), snapshot.PubgMatchId))
                    {
                        return metric with { HasMatchData = false };
                    }
                    if (TryGetProperty(data, "attributes", out var attributes)
                        && DateTimeOffset.TryParse(GetString(attributes, "createdAt"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var created)
                        && GetDouble(attributes, "duration") > 0)
                    {
                        // A createdAt without an offset is read as UTC, and duration counts as
                        // seconds: 12:00:00 plus 1500 ends at 12:25:00. An out-of-range sum throws
                        // a caught ArgumentOutOfRangeException.
                        metric = metric with
                        {
                            StartedAtUtc = created.UtcDateTime,
                            EndedAtUtc = created.AddSeconds(GetDouble(attributes, "duration")).UtcDateTime
                        };
                    }
                    else
                    {
                        return metric with { HasMatchData = false };
                    }
                }
                else
                {
                    return metric with { HasMatchData = false };
                }

                // A missing or non-array included keeps the timed metric, without a damageDealt
                // override.
                if (!TryGetProperty(root, "included", out var included) || included.ValueKind != JsonValueKind.Array)
                {
                    return metric;
                }
                foreach (var item in included.EnumerateArray())
                {
                    if (!string.Equals(GetString(item, "type"), "participant", StringComparison.OrdinalIgnoreCase)
                        || !TryGetProperty(item, "attributes", out var attributes)
                        || !TryGetProperty(attributes, "stats", out var stats))
                    {
                        continue;
                    }
                    var playerId = GetString(stats, "playerId");
                    // Compares the account id when both it and the participant's playerId are
                    // non-blank. Otherwise the player name is compared with stats.name.
                    var isRequestedPlayer = !string.IsNullOrWhiteSpace(snapshot.AccountId)
                        && !string.IsNullOrWhiteSpace(playerId)
                        ? EqualsIgnoreCase(snapshot.AccountId, playerId)
                        : EqualsIgnoreCase(snapshot.PlayerName, GetString(stats, "name"));
                    if (isRequestedPlayer)
                    {
                        // damageDealt is set on a case-insensitive copy, leaving the input
                        // metric's dictionary untouched. The method returns at the first matching
                        // participant.
                        var numericStats = new Dictionary<string, double>(metric.NumberStats, StringComparer.OrdinalIgnoreCase);
                        numericStats["damageDealt"] = GetDouble(stats, "damageDealt");
                        return metric with { NumberStats = numericStats };
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException or ArgumentOutOfRangeException or InvalidOperationException)
            {
                return metric with { HasMatchData = false };
            }
            finally
            {
                owned?.Dispose();
            }

            // Reached when no participant matches; times are set and base stats kept.
            return metric;
        }

        private static ClientMarketingMatchMetrics ExtractProcessedPubgReplayGameMissionMetrics(PubgGameDataSnapshot snapshot)
        {
            var baseMetric = ExtractPubgMatchMetrics(snapshot);
            // Needs normal completion, a processed status, confirmed local replay data with
            // readable stats for this player, and a matching match id and normalized shard. All
            // three timestamps must parse, with the start after DateTime.MinValue and before the
            // end, and processing no earlier than the end. The chain stops at the first failure,
            // so localStats and the dates are only used once assigned.
            if (!snapshot.CompletedNormally
                || CentralRiotLeagueGameProcessingStatuses.Normalize(snapshot.ProcessingStatus)
                    != "processed"
                || !PubgSubmissionRules.IsConfirmedLocalReplayGameData(snapshot)
                || !PubgLocalReplayData.TryReadStats(
                    snapshot.LocalGameDataJson,
                    snapshot.PlayerName,
                    snapshot.AccountId,
                    out var localStats)
                || !GameMissionOfficialIdMatches(localStats.PubgMatchId, snapshot.PubgMatchId)
                || !EqualsIgnoreCase(
                    PubgShardDefaults.Normalize(localStats.Shard),
                    PubgShardDefaults.Normalize(snapshot.Shard))
                || !DateTimeOffset.TryParse(snapshot.StartedAtUtc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var started)
                || !DateTimeOffset.TryParse(snapshot.EndedAtUtc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var ended)
                || !DateTimeOffset.TryParse(snapshot.ProcessedAtUtc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var processed)
                || started.UtcDateTime <= DateTime.MinValue
                || started >= ended
                || processed < ended)
            {
                return baseMetric with { HasMatchData = false };
            }

            // Times come from the snapshot's own strings, and damageDealt comes from the local
            // replay stats on a case-insensitive copy of the base stats.
            return baseMetric with
            {
                StartedAtUtc = started.UtcDateTime,
                EndedAtUtc = ended.UtcDateTime,
                NumberStats = new Dictionary<string, double>(baseMetric.NumberStats, StringComparer.OrdinalIgnoreCase)
                {
                    ["damageDealt"] = localStats.DamageDealt
                }
            };
        }
    }
}
