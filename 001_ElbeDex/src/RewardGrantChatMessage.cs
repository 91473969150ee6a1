/*
 * Builds the chat message that tells a member about a reward grant, and recognises such messages
 * later. CreateNoticeId derives a fixed-length id from the grant id, and IsRewardGrantId and
 * IsRewardGrant check that shape along with the sender fields. CreateMessage wraps a notice into a
 * PcMessageSnapshot whose body comes from BuildBody. BuildBody passes every free-text field
 * through Plain with a length cap, then caps the whole body again.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

public static class RewardGrantChatMessage
{
    /// <summary>
    /// Ids are this 6-character prefix plus 32 hex characters, 38 in all, which IsRewardGrantId
    /// checks exactly.
    /// </summary>
    public const string IdPrefix = "rwchat";

    /// <summary>
    /// Per-field caps handed to Plain. BodyLength caps the finished body instead.
    /// </summary>
    private const int NameLength = 40;
    private const int TitleLength = 100;
    private const int AchievementLength = 100;
    private const int BodyLength = 2000;

    /// <summary>
    /// The same grantId always gives the same id, so repeated notices for one grant share an id.
    /// SHA-256 gives 32 bytes, which is 64 hex characters; they are lowercased and the first 32 are
    /// kept.
    /// </summary>
    public static string CreateNoticeId(string grantId)
    {
        var source = Encoding.UTF8.GetBytes(grantId);
        return IdPrefix + Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// This checks only the shape, not that the id came from a real grant. IsAsciiHexDigit also
    /// accepts uppercase, though CreateNoticeId only emits lowercase.
    /// </summary>
    public static bool IsRewardGrantId(string? messageId)
    {
        return messageId is not null
            && messageId.Length == IdPrefix.Length + 32
            && messageId.StartsWith(IdPrefix, StringComparison.Ordinal)
            && messageId[IdPrefix.Length..].All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// All three conditions must hold: a reward-shaped id, a "counter" sender in any letter case,
    /// and no broadcast id.
    /// </summary>
    public static bool IsRewardGrant(PcMessageSnapshot message)
    {
        return IsRewardGrantId(message.MessageId)
            && string.Equals(message.SenderKind, "counter", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(message.BroadcastId);
    }

    public static PcMessageSnapshot CreateMessage(
        RewardGrantChatNoticeSnapshot notice,
        string pcNumber)
    {
        return new PcMessageSnapshot(
            notice.NoticeId,
            pcNumber,
            "counter",
            "리워드 알림",
            BuildBody(notice),
            notice.GrantedAtUtc,
            notice.MemberId,
            notice.MemberName,
            "",
            "",
            false,
            "")
        {
            RewardProducts = IsRewardGrantId(notice.NoticeId)
                ? RewardGrantChatImages.NormalizeProducts(notice.RewardProducts)
                : null
        };
    }

    public static string BuildBody(RewardGrantChatNoticeSnapshot notice)
    {
        var memberName = Plain(notice.MemberName, NameLength);
        var eventTitle = Plain(notice.EventTitle, TitleLength);
        var builder = new StringBuilder();

        // A name that is empty after cleaning and trimming picks the generic greeting.
        builder.AppendLine(memberName.Length == 0
            ? "미션 달성을 축하드려요! 🎉"
            : $"{memberName}님, 축하드려요! 🎉");
        builder.AppendLine("달성한 미션의 보상을 지급해 드렸어요.");
        builder.AppendLine();
        // The title line is written even when the cleaned title is empty.
        builder.AppendLine($"🏆 {eventTitle}");

        var achievementText = Plain(notice.AchievementText, AchievementLength);
        if (achievementText.Length > 0)
        {
            builder.AppendLine(achievementText);
        }

        builder.AppendLine();
        builder.AppendLine("🎁 받은 보상");
        // One bullet per payout, in the given order; with no payouts only the header appears.
        foreach (var payout in notice.Payouts)
        {
            builder.AppendLine("• " + RewardLine(payout));
        }

        builder.AppendLine();
        builder.AppendLine("🎮 " + GameName(notice.GameKind));
        // AssumeUniversal reads a string with no offset as UTC, and it is shown at +9 hours, so
        // 15:30 UTC prints as 00:30 on the next day. If parsing fails, the time line is left out.
        if (DateTimeOffset.TryParse(
                notice.GrantedAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var grantedAt))
        {
            builder.AppendLine(
                "지급 시각  "
                + grantedAt.ToOffset(TimeSpan.FromHours(9)).ToString(
                    "yyyy.MM.dd HH:mm",
                    CultureInfo.InvariantCulture));
        }
        builder.AppendLine();

        // Each hint appears at most once, however many payouts of that type there are.
        if (notice.Payouts.Any(payout => payout.RewardType == "product"))
        {
            builder.AppendLine("상품 교환권은 이벤트 쿠폰함에서 확인하고 주문해 주세요.");
        }

        if (notice.Payouts.Any(payout =>
            payout.RewardType is "mileage" or "product-mileage"))
        {
            builder.AppendLine("지급된 마일리지는 내 정보에서 확인할 수 있어요.");
        }

        if (notice.Payouts.Any(payout => payout.RewardType == "service-time"))
        {
            builder.AppendLine("서비스 시간은 보유 이용시간에 추가되었어요.");
        }

        if (notice.Payouts.Any(payout => payout.RewardType == "coupon"))
        {
            builder.AppendLine("할인 쿠폰은 상품 주문 시 선택해 사용할 수 있어요.");
        }

        // Trim drops the newline left by the last AppendLine, and line breaks are kept under the
        // 2000-character cap.
        return InputSecurity.NormalizePlainText(
            builder.ToString().Trim(),
            BodyLength,
            allowLineBreaks: true);
    }

    private static string RewardLine(MarketingRewardPayoutSnapshot payout)
    {
        // Negative values print as 0, and ko-KR "N0" adds group separators, so 12345 prints as
        // "12,345".
        static string Number(int value) =>
            Math.Max(0, value).ToString("N0", CultureInfo.GetCultureInfo("ko-KR"));

        // Product uses ProductName and falls back to RewardName, with a quantity of at least 1.
        // Mileage kinds and service time prefer their specific field when it is positive, else
        // Amount. Coupon uses RewardName, or the amount if that is empty. Unknown types use
        // RewardName, which may be empty.
        string label = payout.RewardType switch
        {
            "product" =>
                Plain(
                    string.IsNullOrWhiteSpace(payout.ProductName)
                        ? payout.RewardName
                        : payout.ProductName,
                    TitleLength)
                + " 교환권 × " + Number(Math.Max(1, payout.Quantity)) + "개",
            "mileage" => "마일리지 " + Number(
                payout.MileageAmount > 0 ? payout.MileageAmount : payout.Amount) + "P",
            "product-mileage" => "상품 마일리지 " + Number(
                payout.MileageAmount > 0 ? payout.MileageAmount : payout.Amount) + "P",
            "service-time" => "서비스 시간 " + Number(
                payout.ServiceTimeMinutes > 0 ? payout.ServiceTimeMinutes : payout.Amount) + "분",
            "coupon" => Plain(payout.RewardName, TitleLength).Length > 0
                ? Plain(payout.RewardName, TitleLength)
                : "할인 쿠폰 " + Number(payout.Amount) + "원",
            _ => Plain(payout.RewardName, TitleLength)
        };

        return label;
    }

    private static string Plain(string value, int limit) =>
        InputSecurity.NormalizePlainText(value, limit).Trim();

    /// <summary>
    /// Any kind other than the two listed, including an empty or unknown one, falls to the last
    /// label.
    /// </summary>
    private static string GameName(string gameKind) =>
        MarketingGameKinds.Normalize(gameKind) switch
        {
            "valorant" => "발로란트",
            "pubg-battlegrounds" => "배틀그라운드",
            _ => "리그오브레전드"
        };
}
