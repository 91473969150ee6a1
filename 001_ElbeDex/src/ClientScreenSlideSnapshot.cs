/*
 * Describes one client screen slide: inline HTML or an asset reference, with a display duration
 * defaulting to seven seconds.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElbeDex;

public sealed record ClientScreenSlideSnapshot(
    string Title = "새 슬라이드",
    string Kind = "html",
    string Html = "",
    string AssetId = "",
    string FileName = "",
    string ContentType = "",
    int DurationSeconds = 7,
    bool? Unlimited = null);
