/*
 * Maintains stored game-mission data: it slims stored per-game detail JSON, loads one member's
 * game records for mission scoring, narrows a record query to that member's rows, reads the
 * mission ledger and finalized evaluations, and saves marketing settings. Saving checks
 * identifiers and event definitions before any connection opens. It then re-reads the ledger and
 * stored settings inside one transaction, so the conflict checks see the same state that is
 * rewritten and committed. Detail summarizing picks the game by integer, while loading and saving
 * use game-kind strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex
{
    public sealed partial class ElbeDexStore
    {
        /// <summary>
        /// Game 0 parses a RiotLeagueGameDataSnapshot, 1 a RiotValorantGameDataSnapshot, and every
        /// other number a PubgGameDataSnapshot. Returns (null, false) when there is nothing to
        /// write back: JSON that deserializes to null, malformed JSON, or a summarizer result that
        /// is the same instance. Otherwise it returns the reserialized slimmed snapshot and whether
        /// that snapshot still holds non-blank LocalGameDataJson.
        /// </summary>
        private static (string Json, bool ChangedSlimmed) SummarizeStoredGameDetail(int game, string json, DateTime utcNow)
        {
            try
            {
                switch (game)
                {
                    case 0:
                        {
                            var snapshot = JsonSerializer.Deserialize<RiotLeagueGameDataSnapshot>(json, SerializerOptions);
                            if (snapshot is null)
                            {
                                return (null, false);
                            }
                            var slimmed = ClientMarketingEventEvaluator.SummarizeGameDetails(snapshot, utcNow);
                            // The same instance coming back is read as unchanged, so no new JSON
                            // is produced for that row.
                            return ReferenceEquals(snapshot, slimmed)
                                ? (null, false)
                                : (JsonSerializer.Serialize(slimmed, SerializerOptions), !string.IsNullOrWhiteSpace(slimmed.LocalGameDataJson));
                        }
                    case 1:
                        {
                            var snapshot = JsonSerializer.Deserialize<RiotValorantGameDataSnapshot>(json, SerializerOptions);
                            if (snapshot is null)
                            {
                                return (null, false);
                            }
                            var slimmed = ClientMarketingEventEvaluator.SummarizeGameDetails(snapshot, utcNow);
                            return ReferenceEquals(snapshot, slimmed)
                                ? (null, false)
                                : (JsonSerializer.Serialize(slimmed, SerializerOptions), !string.IsNullOrWhiteSpace(slimmed.LocalGameDataJson));
                        }
                    default:
                        {
                            var snapshot = JsonSerializer.Deserialize<PubgGameDataSnapshot>(json, SerializerOptions);
                            if (snapshot is null)
                            {
                                return (null, false);
                            }
                            var slimmed = ClientMarketingEventEvaluator.SummarizeGameDetails(snapshot, utcNow);
                            return ReferenceEquals(snapshot, slimmed)
                                ? (null, false)
                                : (JsonSerializer.Serialize(slimmed, SerializerOptions), !string.IsNullOrWhiteSpace(slimmed.LocalGameDataJson));
                        }
                }
            }
            catch (JsonException)
            {
                // Only JsonException is caught here; any other exception from deserializing or
                // summarizing propagates to the caller.
                return (null, false);
            }
        }

        /// <summary>
        /// memberId must be non-blank. gameKind must match one of the three strings exactly, since
        /// a switch on strings is case-sensitive. Each loader receives empty strings, a 200,000-row
        /// limit and the member id, and only the matching game's records are passed on. For
        /// example, "valorant" gives PrepareGameMissionRecords(gameKind, null, records, null).
        /// </summary>
        public ClientMarketingEventEvaluator.PreparedGameMissionRecords LoadGameMissionMemberRecords(string gameKind, string memberId)
        {
            System.ArgumentException.ThrowIfNullOrWhiteSpace(memberId);
            return gameKind switch
            {
                "league-of-legends" => ClientMarketingEventEvaluator.PrepareGameMissionRecords(gameKind, LoadRiotLeagueGameDataCore(string.Empty, 200_000, string.Empty, memberId), null, null),
                "valorant" => ClientMarketingEventEvaluator.PrepareGameMissionRecords(gameKind, null, LoadRiotValorantGameDataCore(string.Empty, 200_000, string.Empty, memberId), null),
                "pubg-battlegrounds" => ClientMarketingEventEvaluator.PrepareGameMissionRecords(gameKind, null, null, LoadPubgGameDataCore(string.Empty, 200_000, string.Empty, memberId)),
                _ => throw new System.ArgumentException("Unknown game kind.", nameof(gameKind))
            };
        }

        /// <summary>
        /// Expects a command on an open connection whose text contains "ORDER BY ended_at_utc". The
        /// count query runs first on that same connection and must be fully read and closed before
        /// the main command executes.
        /// </summary>
        private static void ApplyGameMissionMemberRead(Npgsql.NpgsqlCommand command, string table, string memberId)
        {
            using var countCommand = command.Connection.CreateCommand();
            // Counts every user_name in the table. Rows with a NULL user_name are skipped by the
            // IsDBNull check below.
            countCommand.CommandText = "SELECT user_name, COUNT(*) FROM " + table + " GROUP BY user_name";
            var exactAliases = new System.Collections.Generic.List<string>();
            long scanned = 0;
            using (var countReader = countCommand.ExecuteReader())
            {
                while (countReader.Read())
                {
                    // Matching ignores case, so every stored spelling of the member's name is
                    // counted and kept as an exact alias. For example, 150,000 rows under "alice"
                    // plus 60,000 under "ALICE" give scanned = 210,000, which is refused.
                    if (!countReader.IsDBNull(0)
                        && string.Equals(countReader.GetString(0), memberId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        scanned += countReader.GetInt64(1);
                        exactAliases.Add(countReader.GetString(0));
                    }
                }
            }
            // Only this member's rows are counted, as only they are read. Reaching 200,000 rows refuses the read,
            // because the callers load at most 200,000 rows and a cut-off history would give an
            // incomplete score.
            if (scanned >= 200_000)
            {
                throw new System.ArgumentException("게임 기록 조회 한도에 도달하여 불완전한 점수로 보상을 지급하지 않습니다. 관리자에게 문의해 주세요.");
            }
            // The member filter goes in just before the ordering clause and uses the exact alias
            // spellings. If no name matched, the array is empty, and PostgreSQL's ANY over an
            // empty array matches no rows.
            command.CommandText = command.CommandText.Replace(
                "ORDER BY ended_at_utc",
                "WHERE user_name = ANY(@missionMemberAliases)\nORDER BY ended_at_utc",
                System.StringComparison.Ordinal);
            command.Parameters.AddWithValue("missionMemberAliases", exactAliases.ToArray());
        }

        /// <summary>
        /// Opens its own connection and reads without a transaction, using the current encryption
        /// key.
        /// </summary>
        public JsonObject LoadGameMissionLedger()
        {
            EnsureCreated();
            using var connection = OpenConnection();
            return ReadGameMissionLedger(connection, null, GetCurrentEncryptionKey());
        }

        /// <summary>
        /// Reads the whole ledger on a new connection and then picks a single period from it.
        /// </summary>
        public GameMissionEvaluationSnapshot LoadFinalizedGameMissionEvaluation(string gameKind, string eventId, string periodKey)
        {
            var state = LoadGameMissionLedger();
            return GetFinalizedGameMissionEvaluation(state, gameKind, eventId, periodKey);
        }

        /// <summary>
        /// Returns null when the period is missing, is not flagged isFinalized, or has no
        /// evaluation node. The evaluation goes through a JSON string so that SerializerOptions
        /// apply when it is deserialized.
        /// </summary>
        public static GameMissionEvaluationSnapshot GetFinalizedGameMissionEvaluation(JsonObject state, string gameKind, string eventId, string periodKey)
        {
            var period = state["periods"]?[GameMissionPeriodId(gameKind, eventId, periodKey)];
            if (!RewardMarketingRules.Flag(period, "isFinalized") || period is null)
            {
                return null;
            }

            var evaluation = period["evaluation"];
            return evaluation is null ? null : System.Text.Json.JsonSerializer.Deserialize<GameMissionEvaluationSnapshot>(evaluation.ToJsonString(), SerializerOptions);
        }

        /// <summary>
        /// Steps run in order: argument checks, identifier checks and a first validation, all
        /// without a connection; then the lock call, re-reads, conflict checks, strict validation
        /// of changed definitions, rewrite, meta update and commit. Any throw after
        /// BeginTransaction leaves it uncommitted, and it is rolled back when disposed.
        /// </summary>
        public void SaveGameMissionMarketingSettings(
            MarketingSettingsSnapshot settings,
            System.DateTime? utcNow = null,
            bool supportsGameMissionSchema = true,
            string expectedSettingsHash = null)
        {
            System.ArgumentNullException.ThrowIfNull(settings);
            // A null expectedSettingsHash skips the stored-settings comparison entirely. A
            // non-null value must first pass the baseline format check.
            if (expectedSettingsHash is not null && !GameMissionDefaults.IsValidMarketingSettingsBaseline(expectedSettingsHash))
            {
                throw new System.ArgumentException("마케팅 설정의 변경 확인 정보가 올바르지 않습니다.");
            }
            EnsureCreated();
            var today = GameMissionDefaults.AsUtc(utcNow ?? System.DateTime.UtcNow);
            ProductCatalogSnapshot catalog = LoadProductCatalog();
            // Only a game whose events include at least one GameMission is checked. For that game,
            // more than 200 events, a blank EventId, an EventId that differs from its normalized
            // form, or a duplicate ignoring case ("Spring" and "spring") rejects the save.
            foreach (var collection in new[]
            {
                settings.LeagueOfLegends?.Events ?? System.Array.Empty<LeagueOfLegendsMarketingEventSnapshot>(),
                settings.Valorant?.Events ?? System.Array.Empty<LeagueOfLegendsMarketingEventSnapshot>(),
                settings.PubgBattlegrounds?.Events ?? System.Array.Empty<LeagueOfLegendsMarketingEventSnapshot>()
            })
            {
                if (collection.Any(item => item.GameMission is not null))
                {
                    var identifiers = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    if (collection.Count > 200
                        || collection.Any(item => string.IsNullOrWhiteSpace(item.EventId)
                            || item.EventId != InputSecurity.NormalizeIdentifier(item.EventId, 80)
                            || !identifiers.Add(item.EventId)))
                    {
                        throw new System.ArgumentException("게임 미션 식별자가 비어 있거나 중복되었거나 설정 개수가 한도를 넘었습니다.");
                    }
                }
            }
            // Runs a first validation on the raw settings, with false as the last argument.
            foreach (var (gameKind, item) in GameMissionEvents(settings))
            {
                ValidateGameMissionEventForStorage(gameKind, item, catalog, false);
            }
            // The normalized settings are what the lock checks below inspect and what gets
            // written.
            var normalized = MarketingSettingsDefaults.Normalize(settings);
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            // The ledger and stored settings are read after the lock call and inside the same
            // transaction as the rewrite.
            AcquireRewardMarketingTransactionLock(connection, transaction);
            var encryptionKey = GetCurrentEncryptionKey();
            var state = ReadGameMissionLedger(connection, transaction, encryptionKey);
            var storedSettings = ReadGameMissionMarketingSettings(connection, transaction, encryptionKey);
            // A baseline computed from the stored settings is compared, ignoring case, with the
            // caller's. A mismatch means the stored settings differ from what the caller started
            // from.
            if (expectedSettingsHash is not null
                && !string.Equals(expectedSettingsHash, GameMissionDefaults.CreateMarketingSettingsBaseline(storedSettings), System.StringComparison.OrdinalIgnoreCase))
            {
                throw new RewardMarketingConflictException("다른 카운터에서 마케팅 설정이 변경되었습니다. 새로고침 후 다시 저장해 주세요.");
            }
            // A caller without mission-schema support is refused if either the incoming or the
            // stored settings hold any GameMission, so it cannot overwrite mission definitions.
            if (!supportsGameMissionSchema
                && (GameMissionEvents(settings).Any(pair => pair.Event.GameMission is not null)
                    || GameMissionEvents(storedSettings).Any(pair => pair.Event.GameMission is not null)))
            {
                throw new RewardMarketingConflictException("단계 보상과 점수 대회 설정을 보존하려면 최신 카운터로 업데이트해 주세요.");
            }
            foreach (var (gameKind, item) in GameMissionEvents(normalized))
            {
                var eventKey = GameMissionEventId(gameKind, item.EventId);
                var definitionHash = GameMissionDefinitionFingerprint(gameKind, item);
                // Once an event key appears in eventLocks, its definition fingerprint must match
                // the stored definitionHash exactly. This check runs even for events without a
                // GameMission.
                var eventLock = state["eventLocks"]?[eventKey];
                if (eventLock is not null && !string.Equals(RewardMarketingRules.Text(eventLock, "definitionHash"), definitionHash, System.StringComparison.Ordinal))
                {
                    throw new RewardMarketingConflictException("참여 기록이 있는 게임 미션의 기간·조건·보상은 변경할 수 없습니다. 복사하여 새 미션을 만들어 주세요.");
                }

                if (item.GameMission is not null)
                {
                    // Finds the stored event by game and case-sensitive EventId. With no match,
                    // the default tuple gives a null Event.
                    var existing = GameMissionEvents(storedSettings)
                        .FirstOrDefault(pair => pair.GameKind == gameKind && pair.Event.EventId == item.EventId).Event;
                    // An unchanged definition skips strict validation and the start-date window,
                    // so a mission that started long ago can still be saved again.
                    var preserveExistingDefinition = existing is not null
                        && GameMissionDefinitionFingerprint(gameKind, existing) == definitionHash;
                    if (!preserveExistingDefinition)
                    {
                        ValidateGameMissionEventForStorage(gameKind, item, catalog, true);
                    }
                    // For a Korean date D today, a start of D-89 passes and D-90 fails, which
                    // keeps 90 days in range. A StartsAtLocal that does not parse skips this
                    // check.
                    if (!preserveExistingDefinition && GameMissionDefaults.TryParseKoreanDate(item.StartsAtLocal, out var startDate)
                        && startDate < GameMissionDefaults.KoreanDate(today).AddDays(-89d))
                    {
                        throw new System.ArgumentException("게임 기록은 최근 90일까지 보관됩니다. 미션 시작일을 최근 90일 안으로 설정해 주세요.");
                    }
                }
            }
            RewriteMarketingSettings(connection, transaction, normalized, encryptionKey);
            // Records the save as today's UTC timestamp in round-trip "O" format, written before
            // the commit in the same transaction.
            UpsertMeta(connection, transaction, LastMarketingSettingsSavedKey, today.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            transaction.Commit();
        }
    }
}
