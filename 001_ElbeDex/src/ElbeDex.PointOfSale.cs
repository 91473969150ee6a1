/*
 * Declares immutable positional records that carry data and hold no logic: the outcome of an
 * AI-generated product image, with its image data, prompt, token usage and cost figures, and
 * read-only snapshots of product option groups, their items and set components.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.Tracing;
using System.Drawing.Imaging;
using System.Linq.Expressions;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

/// <summary>
/// Only the first eight values are required; model, token counts, cost, credits and store id are
/// optional, and ImagePurpose defaults to "product".
/// </summary>
public sealed record AiProductImageGenerationResult(
    string ProductId,
    string ThemeLayout,
    string ImagePath,
    string ImageFileName,
    string ImageBase64,
    string ContentType,
    string Prompt,
    string GeneratedAtUtc,
    string Model = "",
    string Quality = "",
    int InputTokenCount = 0,
    int CachedInputTokenCount = 0,
    int OutputTokenCount = 0,
    decimal EstimatedUsdCost = 0m,
    decimal ChargedCredits = 0m,
    bool UsedFallbackTokenEstimate = false,
    string CentralStoreId = "",
    string ImagePurpose = "product");

/// <summary>
/// When omitted, both quantity bounds default to 1 and DiscountAmount to 0.
/// </summary>
public sealed record ProductOptionItemSnapshot(
    string ProductId,
    string ProductName,
    int MinRequiredQuantity = 1,
    int MaxRequiredQuantity = 1,
    int DiscountAmount = 0);

/// <summary>
/// Record equality compares Options by list reference, not by its items.
/// </summary>
public sealed record ProductOptionGroupSnapshot(
    string GroupId,
    string GroupName,
    int MinRequiredQuantity,
    IReadOnlyList<ProductOptionItemSnapshot> Options,
    bool IsEnabled = true,
    int MaxSelectableQuantity = 0);

/// <summary>
/// Quantity defaults to 1 when omitted.
/// </summary>
public sealed record ProductSetComponentSnapshot(
    string ProductId,
    string ProductName,
    int Quantity = 1);
