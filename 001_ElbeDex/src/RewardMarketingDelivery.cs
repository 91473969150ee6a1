/*
 * Builds and checks a single outbox of automatic push notices, stored as the "deliveryOutbox"
 * array inside a shared JSON state object. Every enqueue path funnels through EnqueueCore, which
 * validates the content, skips duplicate event ids and appends a queued row with a request id
 * derived from the event id. Reward grants and claimable-reward checks add their own link fields
 * to the new row, which CancelForLog and IsClaimableCurrent later read back. The remaining helpers
 * decide a row's kind, the daytime sending window and the next retry time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ElbeDex;

// 현재 상태 하나짜리 자동 알림 대기열을 만들기 위한 순수 규칙.
// DB·SignalR 호출은 의도적으로 포함하지 않아 주입 전후 테스트가 가능하다.
public static class RewardMarketingDelivery
{
  public static bool IsKnownKind(string kind)
  {
    // An empty kind is accepted as a plain notice, and it is the default kind for Enqueue.
    return kind is "" or "reward-claimable" or "mileage-expiring";
  }

  public static bool Enqueue(JsonObject state, string eventId, string memberId, string title,
    string body, DateTime createdUtc, DateTime expiresUtc, string kind = "")
  {
    return EnqueueCore(state, eventId, memberId, title, body, createdUtc, expiresUtc, kind, null);
  }

  static bool EnqueueCore(JsonObject state, string eventId, string memberId, string title,
    string body, DateTime createdUtc, DateTime expiresUtc, string kind,
    HashSet<string> existingIds)
  {
    // Bad content throws; a false return is reserved for duplicates. Each kind also needs a
    // matching event id prefix, so a "mileage-expiring" row with an id like "reward:7" is
    // rejected.
    if (string.IsNullOrWhiteSpace(eventId) || eventId.Length > 220
        || !MarketingParticipationPolicy.IsEligibleMemberId(memberId)
        || string.IsNullOrWhiteSpace(title) || title.Length > 80 || title.Any(char.IsControl)
        || string.IsNullOrWhiteSpace(body) || body.Length > 600
        || body.Any(c => char.IsControl(c) && c != '\n' && c != '\r')
        || createdUtc.Kind != DateTimeKind.Utc || expiresUtc.Kind != DateTimeKind.Utc
        || expiresUtc <= createdUtc || !IsKnownKind(kind)
        || (kind == "mileage-expiring" && !eventId.StartsWith("expiry:", StringComparison.Ordinal))
        || (kind == "reward-claimable" && !eventId.StartsWith("claimable:", StringComparison.Ordinal)))
    {
      throw new ArgumentException("자동 알림 내용을 확인해 주세요.");
    }
    var rows = state["deliveryOutbox"] as JsonArray;
    // A missing or non-array value is replaced with a new empty array.
    if (rows == null) state["deliveryOutbox"] = rows = new JsonArray();
    // Batch callers pass a set that must mirror the ids already in the rows, which avoids
    // rescanning the outbox for every candidate.
    var duplicated = existingIds == null
      ? rows.Any(row => RewardMarketingRules.Text(row, "eventId") == eventId)
      : existingIds.Contains(eventId);
    if (duplicated) return false;
    var digest = SHA256.HashData(Encoding.UTF8.GetBytes(eventId));
    // The first 16 bytes of the SHA-256 hash become a GUID written as 32 hex digits, so the same
    // event id always yields the same request id.
    var requestId = new Guid(digest.AsSpan(0, 16)).ToString("N");
    rows.Add(new JsonObject
    {
      ["eventId"] = eventId,
      ["requestId"] = requestId,
      ["memberId"] = memberId,
      ["title"] = title,
      ["body"] = body,
      ["createdAtUtc"] = createdUtc.ToString("O"),
      ["expiresAtUtc"] = expiresUtc.ToString("O"),
      ["nextAttemptAtUtc"] = createdUtc.ToString("O"),
      ["attempts"] = 0,
      ["status"] = "queued",
      ["kind"] = kind
    });
    // Keeps the set current so later calls in the same batch see this id as taken.
    existingIds?.Add(eventId);
    return true;
  }

  // 리워드는 receipt commit과 별도 outbox 커밋으로 유실될 수 있어 상태 기반으로 재시도한다.
  public static bool EnqueueGrantedReward(JsonObject state, JsonObject log,
    JsonNode campaign, DateTime nowUtc)
  {
    // Only finished grants whose campaign has push enabled and that need no recovery produce a
    // notice.
    if (RewardMarketingRules.Text(log, "status") != "done"
        || !RewardMarketingRules.Flag(campaign?["notify"], "push", false)
        || RewardMarketingRules.Flag(log, "recoveryRequired"))
    {
      return false;
    }
    var body = RewardMarketingRules.Text(campaign?["notify"], "msg").Trim();
    if (body.Length == 0)
      body = RewardMarketingRules.Text(campaign, "name") + " 보상이 지급되었습니다. 이벤트 메뉴에서 확인해 주세요.";
    // Keying on the log id makes repeated calls for one log add at most one row.
    var eventId = "reward:" + RewardMarketingRules.Text(log, "id");
    var changed = Enqueue(state, eventId, RewardMarketingRules.Text(log, "memberId"),
      "리워드 보상 지급 안내", body, nowUtc, nowUtc.AddDays(1));
    // The row is found again by event id so relatedLogId can be stored; CancelForLog and
    // MarkRetracted depend on that field.
    if (changed)
      RewardMarketingRules.Array(state, "deliveryOutbox").OfType<JsonObject>()
        .First(row => RewardMarketingRules.Text(row, "eventId") == eventId)["relatedLogId"]
        = RewardMarketingRules.Text(log, "id");
    return changed;
  }

  // 발행 상태는 서버에서 다시 계산한다. 고객 앱이 보낸 받을 수 있음 상태는 효과가 없다.
  public static int EnqueueClaimableRewards(JsonObject state, MemberProfileSnapshot member,
    DateTime nowUtc, string secret, DateTime? gameConsentAtUtc = null)
  {
    return EnqueueClaimableRewardsFromHistories(state, member, nowUtc, secret,
      gameConsentAtUtc, RewardMarketingRules.Array(state, "observations"),
      RewardMarketingRules.Array(state, "logs"));
  }

  // 주기 점검은 변경이 없으면 저장/브로드캐스트하지 않아야 한다. 큐 행과 지급 기록은 바꾸지 않고,
  // 최신 기록 읽기 결과만 임시로 넘겨 회원 앱 발행 확인과 같은 상태식을 검사한다.
  internal static int EnqueueClaimableRewardsFromHistories(JsonObject state, MemberProfileSnapshot member,
    DateTime nowUtc, string secret, DateTime? gameConsentAtUtc, IEnumerable<JsonNode> observations,
    IEnumerable<JsonNode> logs, HashSet<string> existingIds = null)
  {
    var changed = 0;
    // Only campaigns the projection marks as claimable are considered.
    var publications = RewardMarketingPublication.ProjectFromHistories(state, member, nowUtc, "app",
      gameConsentAtUtc, observations, logs).Where(p => p.CanClaimReward);
    foreach (var publication in publications)
    {
      var campaign = RewardMarketingRules.Array(state, "campaigns").FirstOrDefault(c =>
        RewardMarketingRules.Text(c, "id") == publication.CampaignId);
      if (!RewardMarketingRules.Flag(campaign?["notify"], "push", false)) continue;
      // The event id follows the claim key, so a new claim key produces a new notice, while an
      // unchanged key is dropped as a duplicate.
      var claimKey = CustomerRewardProjection.ClaimKeyFromLogs(secret, member.MemberId, campaign, logs, nowUtc);
      var eventId = "claimable:" + claimKey;
      if (EnqueueCore(state, eventId, member.MemberId,
        "받을 수 있는 리워드 안내",
        publication.Title + " 보상을 받을 수 있어요. 리워드 메뉴에서 확인해 주세요.",
        nowUtc, nowUtc.AddDays(1), "reward-claimable", existingIds))
      {
        var rows = RewardMarketingRules.Array(state, "deliveryOutbox");
        // EnqueueCore appends, so the row just added is the last element.
        var addedRow = rows[rows.Count - 1].AsObject();
        addedRow["campaignId"] = publication.CampaignId;
        addedRow["claimKey"] = claimKey;
        changed++;
      }
    }
    return changed;
  }

  // 전송 직전에 같은 캠페인 기준 상태식으로 다시 확인한다.
  public static bool IsClaimableCurrent(JsonObject state, JsonNode row, MemberProfileSnapshot member,
    DateTime nowUtc, string secret, DateTime? gameConsentAtUtc = null)
  {
    var campaignId = RewardMarketingRules.Text(row, "campaignId");
    var campaign = RewardMarketingRules.Array(state, "campaigns").FirstOrDefault(c =>
      RewardMarketingRules.Text(c, "id") == campaignId);
    // All three checks must pass: push is still on, the stored claim key matches a freshly
    // computed one, and the campaign is still claimable now.
    return campaign != null && RewardMarketingRules.Flag(campaign["notify"], "push", false)
      && RewardMarketingRules.Text(row, "claimKey") == CustomerRewardProjection.ClaimKey(secret, member.MemberId, campaign, state, nowUtc)
      && RewardMarketingPublication.Project(state, member, nowUtc, "app", gameConsentAtUtc)
        .Any(p => p.CampaignId == campaignId && p.CanClaimReward);
  }

  public static string PreparePendingKind(JsonObject row)
  {
    var kind = RewardMarketingRules.Text(row, "kind");
    // A row with no kind, no attempts and an "expiry:" event id gets its kind written back, which
    // changes the row itself.
    if (kind.Length == 0 && RewardMarketingRules.Number(row, "attempts") == 0
        && RewardMarketingRules.Text(row, "eventId").StartsWith("expiry:", StringComparison.Ordinal))
      row["kind"] = kind = "mileage-expiring";
    return kind;
  }

  public static bool IsDaytime(DateTime utcNow)
  {
    var hour = RewardMarketingRules.Korean(utcNow).Hour;
    // Sending is allowed from 08:00 through 20:59 Korean hour.
    return hour >= 8 && hour < 21;
  }

  public static void CancelForLog(JsonObject state, string logId, DateTime nowUtc)
  {
    // Only rows still queued or sending are canceled; finished rows keep their status.
    foreach (var row in RewardMarketingRules.Array(state, "deliveryOutbox").OfType<JsonObject>()
      .Where(row => RewardMarketingRules.Text(row, "relatedLogId") == logId
        && RewardMarketingRules.Text(row, "status") is "queued" or "sending"))
    {
      row["status"] = "canceled";
      row["completedAtUtc"] = nowUtc.ToString("O");
    }
  }

  /// <summary>
  /// After a granted log is taken back, its pending notices are canceled and the log records when
  /// it was retracted.
  /// </summary>
  public static void MarkRetracted(JsonObject state, string logId, DateTime nowUtc)
  {
    CancelForLog(state, logId, nowUtc);
    // If no log has this id, only the cancellation takes effect.
    if (RewardMarketingRules.Array(state, "logs").OfType<JsonObject>()
      .FirstOrDefault(log => RewardMarketingRules.Text(log, "id") == logId) is { } retracted)
      retracted["retractedAtUtc"] = nowUtc.ToString("O");
  }

  public static DateTime RetryAt(DateTime utcNow, int attempts)
  {
    // Attempts 0 and 1 wait 1 minute, 2 to 4 wait 5 minutes, and 5 or more wait 15 minutes.
    var delay = attempts < 2 ? TimeSpan.FromMinutes(1) : attempts < 5 ? TimeSpan.FromMinutes(5) : TimeSpan.FromMinutes(15);
    var next = utcNow.Add(delay);
    var korean = RewardMarketingRules.Korean(next);
    // A retry that would land at 21:00 or later Korean hour moves to 08:00 on the next Korean day.
    // Nine hours are then subtracted from that value and the result is marked as UTC.
    if (korean.Hour >= 21)
      next = DateTime.SpecifyKind(korean.Date.AddDays(1).AddHours(8).AddHours(-9), DateTimeKind.Utc);
    else if (korean.Hour < 8)
      next = DateTime.SpecifyKind(korean.Date.AddHours(8).AddHours(-9), DateTimeKind.Utc);
    return next;
  }
}

/// <summary>
/// Kind defaults to empty, matching the plain kind that Enqueue accepts.
/// </summary>
public sealed record RewardMarketingPendingDelivery(string EventId, string RequestId, string MemberId,
  string Title, string Body, string RelatedLogId, DateTime ExpiresAtUtc, string Kind = "");

public sealed class RewardMarketingConflictException(string message) : InvalidOperationException(message);
