using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

/// <summary>관리자 청소 완료 결과를 좌석에 적용하는 좌석 정책입니다.</summary>
public static class WirelessSeatCleanupPolicy
{
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    /// <summary>사용 중이 아닌 좌석의 청소 완료 결과만 적용해 필요성을 false로 바꿉니다.</summary>
    public static SeatLayoutSnapshot Clear(SeatLayoutSnapshot seat)
    {
        if (seat.AssignedMember is not null)
            throw new InvalidOperationException("사용 중인 좌석은 청소 완료로 변경할 수 없습니다.");
        return seat.RequiresCleanup ? seat with { RequiresCleanup = false } : seat;
    }

    /// <summary>저장된 JSON 형식을 보존하며 오직 청소 필요성 값만 false로 바꿉니다.</summary>
    internal static string ClearStoredPayload(string json)
    {
        var seat = JsonSerializer.Deserialize<SeatLayoutSnapshot>(json, JsonOptions) ??
            throw new InvalidOperationException("좌석 정보를 읽지 못했습니다.");
        // Called only for its occupied-seat check; the returned copy is discarded.
        Clear(seat);
        // Nothing to clear, so the original text is returned byte for byte.
        if (!seat.RequiresCleanup)
            return json;
        var payload = JsonNode.Parse(json) as JsonObject ??
            throw new InvalidOperationException("좌석 정보를 읽지 못했습니다.");
        // Reuses the stored property's casing so the update replaces it instead of adding a second
        // key.
        var propertyName = payload.Select(property => property.Key)
            .FirstOrDefault(key => string.Equals(key, "requiresCleanup", StringComparison.OrdinalIgnoreCase)) ??
            "requiresCleanup";
        payload[propertyName] = false;
        return payload.ToJsonString();
    }
}
