namespace PcCafeMonitorAgent;

/// <summary>
/// コマンド記録の 1 行。
/// 文字列項目の既定値は空文字列、Type の既定値は result。
/// </summary>
internal sealed record CommandLogEntry
{
    /// <summary>一意行 ID</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>通し番号</summary>
    public long Seq { get; init; }

    /// <summary>記録時刻</summary>
    public DateTime At { get; init; }

    /// <summary>行の種別</summary>
    public string Type { get; init; } = "result";

    /// <summary>参照先の通し番号</summary>
    public string? Ref { get; init; } = string.Empty;

    /// <summary>相関 ID</summary>
    public string? Rid { get; init; } = string.Empty;

    /// <summary>セッション ID</summary>
    public string? Session { get; init; } = string.Empty;

    /// <summary>コマンド種別</summary>
    public string? Kind { get; init; } = string.Empty;

    /// <summary>区分</summary>
    public string? Category { get; init; } = string.Empty;

    /// <summary>処理内容</summary>
    public string? Action { get; init; } = string.Empty;

    /// <summary>PC 番号</summary>
    public string? PcNumber { get; init; } = string.Empty;

    /// <summary>端末名</summary>
    public string? PcName { get; init; } = string.Empty;

    /// <summary>経路</summary>
    public string? Via { get; init; } = string.Empty;

    /// <summary>操作者種別</summary>
    public string? ActorKind { get; init; } = string.Empty;

    /// <summary>操作者表示ラベル</summary>
    public string? ActorLabel { get; init; } = string.Empty;

    /// <summary>結果</summary>
    public string? Result { get; init; } = string.Empty;

    /// <summary>理由コード</summary>
    public string? Code { get; init; } = string.Empty;

    /// <summary>処理時間ミリ秒</summary>
    public long? DurationMs { get; init; }

    /// <summary>付記情報</summary>
    public Dictionary<string, string>? Detail { get; init; }
}
