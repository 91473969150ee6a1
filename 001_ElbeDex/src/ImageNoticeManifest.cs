using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

// Shared by ElbeDex, the monitor agent (005) and the seat client (006, net48, links this file):
// only explicit usings and APIs that .NET Framework 4.8 has.

/// <summary>One image of the notice: its file name, exact size, SHA-256 and pixel size.</summary>
public sealed class ImageNoticeItem
{
    public string File { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public string ContentType { get; set; } = string.Empty;
}

/// <summary>
/// The notice manifest (notice.json): served by the DB server and the central server, written to
/// the seat drives by the agent and read by the seat viewer.
/// </summary>
public sealed class ImageNoticeManifest
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public int SchemaVersion { get; set; } = ImageNoticeLimits.SchemaVersion;
    public string Version { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string Mode { get; set; } = ImageNoticeModes.Sequential;
    public bool ShowHint { get; set; } = true;
    public int RandomCount { get; set; }
    public List<ImageNoticeItem> Items { get; set; } = new();

    /// <summary>Switched on and listing at least one image.</summary>
    [JsonIgnore]
    public bool IsShowable => Enabled && Items.Count > 0;

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Parses and checks a manifest against <see cref="ImageNoticeLimits"/>; on failure the
    /// manifest is null and error says why.
    /// </summary>
    public static bool TryParse(string? json, out ImageNoticeManifest? manifest, out string? error)
    {
        manifest = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "매니페스트가 비어 있습니다.";
            return false;
        }

        if (Encoding.UTF8.GetByteCount(json) > ImageNoticeLimits.MaxManifestBytes)
        {
            error = "매니페스트가 너무 큽니다.";
            return false;
        }

        ImageNoticeManifest? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<ImageNoticeManifest>(json!, JsonOptions);
        }
        catch (JsonException exception)
        {
            error = "JSON 형식이 아닙니다: " + exception.Message;
            return false;
        }

        error = parsed is null ? "매니페스트가 비어 있습니다." : Validate(parsed);
        if (error is not null)
        {
            return false;
        }

        parsed!.Mode = ImageNoticeModes.Normalize(parsed.Mode);
        manifest = parsed;
        return true;
    }

    private static string? Validate(ImageNoticeManifest manifest)
    {
        if (manifest.SchemaVersion != ImageNoticeLimits.SchemaVersion)
        {
            return "지원하지 않는 schemaVersion 입니다: " + manifest.SchemaVersion;
        }

        if (string.IsNullOrWhiteSpace(manifest.Version))
        {
            return "version 이 없습니다.";
        }

        manifest.Items ??= new List<ImageNoticeItem>();
        if (manifest.Items.Count > ImageNoticeLimits.MaxItems)
        {
            return $"이미지는 {ImageNoticeLimits.MaxItems}장까지입니다.";
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        long totalBytes = 0;
        foreach (var item in manifest.Items)
        {
            if (item is null || !ImageNoticeFileNames.IsValid(item.File))
            {
                return "파일 이름이 올바르지 않습니다: " + item?.File;
            }

            if (!names.Add(item.File))
            {
                return "같은 파일이 두 번 있습니다: " + item.File;
            }

            if (item.Size <= 0 || item.Size > ImageNoticeLimits.MaxFileBytes)
            {
                return "파일 크기가 허용 범위를 벗어났습니다: " + item.File;
            }

            if (!IsSha256Hex(item.Sha256))
            {
                return "sha256 이 올바르지 않습니다: " + item.File;
            }

            if (!string.Equals(item.ContentType, ImageNoticeFileNames.ContentTypeFor(item.File), StringComparison.Ordinal))
            {
                return "contentType 이 파일 이름과 맞지 않습니다: " + item.File;
            }

            if (item.Width <= 0 || item.Height <= 0
                || item.Width > ImageNoticeLimits.MaxStoredDimension || item.Height > ImageNoticeLimits.MaxStoredDimension)
            {
                return "해상도가 허용 범위를 벗어났습니다: " + item.File;
            }

            totalBytes += item.Size;
        }

        return totalBytes > ImageNoticeLimits.MaxTotalBytes ? "이미지 전체 크기가 너무 큽니다." : null;
    }

    private static bool IsSha256Hex(string? value)
    {
        if (value is null || value.Length != 64)
        {
            return false;
        }

        foreach (var c in value)
        {
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>Whether downloaded or stored bytes are exactly the ones a manifest item names.</summary>
public static class ImageNoticeIntegrity
{
    public static bool Matches(byte[] bytes, ImageNoticeItem item)
    {
        if (bytes is null || item is null || bytes.LongLength != item.Size)
        {
            return false;
        }

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(bytes);
        var hex = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
        {
            hex.Append(b.ToString("x2"));
        }

        return string.Equals(hex.ToString(), item.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
