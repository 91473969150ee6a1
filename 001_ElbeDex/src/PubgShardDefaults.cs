namespace ElbeDex;

/// <summary>
/// PUBG platform shards as stored and compared: "kakao" and "steam". The old PC shards
/// ("pc", "pc-steam", "pc-as", ...) are Steam except "pc-kakao"; a blank shard is the default,
/// Steam. Other platforms keep their lower-cased name.
/// </summary>
public static class PubgShardDefaults
{
    public const string Steam = "steam";
    public const string Kakao = "kakao";

    public static string Normalize(string? value)
    {
        var shard = (value ?? string.Empty).Trim().ToLowerInvariant();
        return shard switch
        {
            Kakao or "pc-kakao" => Kakao,
            "" or Steam or "pc" => Steam,
            _ when shard.StartsWith("pc-", StringComparison.Ordinal) => Steam,
            _ => shard
        };
    }
}
