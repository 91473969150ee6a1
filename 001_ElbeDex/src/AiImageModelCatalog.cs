using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public sealed record AiImageModelInfo(
    string Model,
    string DisplayName,
    string Description,
    string DefaultQuality,
    decimal InputUsdPerMillionTokens,
    decimal CachedInputUsdPerMillionTokens,
    decimal OutputUsdPerMillionTokens);

public sealed record AiImageUsageCost(
    string Model,
    int InputTokenCount,
    int CachedInputTokenCount,
    int OutputTokenCount,
    decimal EstimatedUsdCost,
    decimal ChargedCredits,
    bool UsedFallbackTokenEstimate);

public static class AiImageModelCatalog
{
    public const string DefaultModel = "gpt-image-2";
    public const string DefaultQuality = "medium";
    public const decimal RetailCreditMultiplier = 3m; private const int FallbackInputTokenCount = 1000;
    private const int FallbackOutputTokenCount = 1000;
    private const int WorstCaseInputTokenCount = 2000;
    private const int WorstCaseOutputTokenCount = 8000;
    public const decimal CreditsPerUsd = 1000m;

    private static readonly IReadOnlyList<AiImageModelInfo> Models =
    [
        new AiImageModelInfo(
            "gpt-image-2",
            "GPT Image 2 - 최고 품질",
            "한글 문구와 프리미엄 배너 품질을 우선하는 모델입니다.",
            "high",
            5.00m,
            0.50m,
            25.00m),
        new AiImageModelInfo(
            "gpt-image-1.5",
            "GPT Image 1.5 - 균형형",
            "품질과 비용의 균형을 맞춘 기본 추천 모델입니다.",
            "medium",
            5.00m,
            1.25m,
            10.00m),
        new AiImageModelInfo(
            "gpt-image-1-mini",
            "GPT Image 1 Mini - 저비용",
            "간단한 상품 썸네일이나 테스트 생성에 적합한 저비용 모델입니다.",
            "medium",
            2.00m,
            0.20m,
            8.00m)
    ];

    public static IReadOnlyList<AiImageModelInfo> CreateDefaults()
    {
        return Models;
    }

    public static AiImageModelInfo Resolve(string? model)
    {
        var normalizedModel = NormalizeModel(model);
        return Models.FirstOrDefault(candidate => string.Equals(
            candidate.Model,
            normalizedModel,
            StringComparison.OrdinalIgnoreCase)) ?? Models[0];
    }

    public static string NormalizeModel(string? model)
    {
        var normalizedModel = (model ?? string.Empty).Trim().ToLowerInvariant();
        return Models.Any(candidate => string.Equals(
            candidate.Model,
            normalizedModel,
            StringComparison.OrdinalIgnoreCase))
            ? normalizedModel
            : DefaultModel;
    }

    public static string NormalizeQuality(string? quality)
    {
        return (quality ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "low" => "low",
            "medium" => "medium",
            "high" => "high",
            "auto" => "auto",
            _ => DefaultQuality
        };
    }

    public static AiImageUsageCost CalculateWorstCaseUsageCost(string? model)
    {
        return CalculateUsageCost(
            model,
            WorstCaseInputTokenCount,
            cachedInputTokenCount: 0,
            WorstCaseOutputTokenCount);
    }

    public static AiImageUsageCost CalculateUsageCost(
        string? model,
        int inputTokenCount,
        int cachedInputTokenCount,
        int outputTokenCount)
    {
        var resolvedModel = Resolve(model);
        var safeInputTokenCount = Math.Max(0, inputTokenCount);
        var safeCachedInputTokenCount = Math.Clamp(cachedInputTokenCount, 0, safeInputTokenCount);
        var safeOutputTokenCount = Math.Max(0, outputTokenCount);
        var usedFallbackTokenEstimate = safeInputTokenCount == 0 &&
                                        safeCachedInputTokenCount == 0 &&
                                        safeOutputTokenCount == 0;
        if (usedFallbackTokenEstimate)
        {
            safeInputTokenCount = FallbackInputTokenCount;
            safeCachedInputTokenCount = 0;
            safeOutputTokenCount = FallbackOutputTokenCount;
        }

        var nonCachedInputTokenCount = Math.Max(0, safeInputTokenCount - safeCachedInputTokenCount);
        var estimatedUsdCost =
            nonCachedInputTokenCount / 1_000_000m * resolvedModel.InputUsdPerMillionTokens +
            safeCachedInputTokenCount / 1_000_000m * resolvedModel.CachedInputUsdPerMillionTokens +
            safeOutputTokenCount / 1_000_000m * resolvedModel.OutputUsdPerMillionTokens;
        var chargedCredits = ConvertUsdCostToCredits(estimatedUsdCost);

        return new AiImageUsageCost(
            resolvedModel.Model,
            safeInputTokenCount,
            safeCachedInputTokenCount,
            safeOutputTokenCount,
            estimatedUsdCost,
            chargedCredits,
            usedFallbackTokenEstimate);
    }

    public static decimal ConvertUsdCostToCredits(decimal estimatedUsdCost)
    {
        if (estimatedUsdCost <= 0m)
        {
            return 1m;
        }

        return Math.Max(1m, decimal.Ceiling(estimatedUsdCost * RetailCreditMultiplier * CreditsPerUsd));
    }
}
