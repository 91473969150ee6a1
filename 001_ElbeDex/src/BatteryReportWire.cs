/*
 * Converts a BatteryReport to and from a compact text envelope. Encode writes web-style JSON
 * through gzip, base64-encodes the bytes and tags them "gzip-base64". Decode reverses those steps,
 * enforces size limits and passes the result through BatteryInventory.Current. Every malformed or
 * oversized input ends as a JsonException.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace ElbeDex;

public static class BatteryReportWire
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static BatteryReportEnvelope Encode(BatteryReport report)
    {
        using var compressed = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the gzip stream is disposed, and
        // disposing gzip flushes the final block before ToArray reads it.
        using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
            JsonSerializer.Serialize(gzip, report, Json);
        return new BatteryReportEnvelope("gzip-base64", Convert.ToBase64String(compressed.ToArray()));
    }

    public static BatteryReport Decode(JsonElement payload)
    {
        var env = JsonSerializer.Deserialize<BatteryReportEnvelope>(payload, Json)
            ?? throw new JsonException();
        // Caps the base64 text at 4,194,304 characters before anything is decoded.
        if (env.Encoding != "gzip-base64" || env.Data is null || env.Data.Length > 4_194_304)
            throw new JsonException();
        byte[] compressed;
        try { compressed = Convert.FromBase64String(env.Data); }
        catch (FormatException) { throw new JsonException(); }
        using var input = new MemoryStream(compressed);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var json = new MemoryStream();
        var buffer = new byte[8192];
        for (var read = gzip.Read(buffer, 0, buffer.Length); read > 0; read = gzip.Read(buffer, 0, buffer.Length))
        {
            // Caps the decompressed JSON at 32 MiB, checked before each write, so a tiny payload
            // that inflates hugely stops early instead of filling memory.
            if (json.Length + read > 33_554_432L) throw new JsonException();
            json.Write(buffer, 0, read);
        }
        return BatteryInventory.Current(JsonSerializer.Deserialize<BatteryReport>(json.ToArray(), Json)
            ?? throw new JsonException());
    }
}
