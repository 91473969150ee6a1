/*
 * Checks a counter recipe upload request against fixed size limits and returns the first violation
 * as a Korean message, or an empty string when every check passes. Problem checks the product
 * first: its prices, feature tags, option groups and their options, then its set components. After
 * that it checks the image count, the estimated decoded image bytes and the body length. Money
 * formats the limits shown in these messages. Checks stop at the first failure, so their order
 * decides which message the user sees.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public static class CounterRecipePreflight
{
    /// <summary>올리기 전에 레시피 상한을 넘는 값을 찾아 첫 문제 문구를 돌려준다. 문제가 없으면 빈 문자열.</summary>
    public static string Problem(CounterRecipeRegisterRequest request)
    {
        var product = request.Product;
        // With no product, all product checks are skipped and only the images and body are
        // checked.
        if (product != null)
        {
            // Every comparison uses ">", so a value exactly equal to its limit passes.
            if (product.SalePrice > CommunityRecipeLimits.MaxPrice || product.DiscountPrice > CommunityRecipeLimits.MaxPrice)
            {
                return "판매금액·할인금액이 " + Money(CommunityRecipeLimits.MaxPrice) + "원을 넘는 상품은 레시피로 올릴 수 없습니다.";
            }

            if ((product.FeatureTags?.Count ?? 0) > CommunityRecipeLimits.MaxFeatureTags)
            {
                return $"상품특성(NEW·베스트·추천 포함)은 {CommunityRecipeLimits.MaxFeatureTags}개까지 올릴 수 있습니다. 특성을 줄인 뒤 다시 눌러 주세요.";
            }

            // A null list is treated as empty, so a missing option list never fails the count
            // checks.
            var groups = product.OptionGroups ?? System.Array.Empty<CommunityRecipeOptionGroup>();
            if (groups.Count > CommunityRecipeLimits.MaxOptionGroups)
            {
                return $"옵션 그룹은 {CommunityRecipeLimits.MaxOptionGroups}개까지 레시피에 올릴 수 있습니다.";
            }
            foreach (var group in groups)
            {
                var options = group.Options ?? System.Array.Empty<CommunityRecipeOptionItem>();
                if (options.Count > CommunityRecipeLimits.MaxOptionsPerGroup)
                {
                    return $"옵션 그룹 '{group.GroupName}'의 옵션상품은 {CommunityRecipeLimits.MaxOptionsPerGroup}개까지 레시피에 올릴 수 있습니다.";
                }

                if (group.MinRequiredQuantity > CommunityRecipeLimits.MaxOptionQuantity || group.MaxSelectableQuantity > CommunityRecipeLimits.MaxOptionQuantity)
                {
                    return $"옵션 그룹 '{group.GroupName}'의 선택 수량은 {CommunityRecipeLimits.MaxOptionQuantity}개까지 레시피에 올릴 수 있습니다.";
                }
                foreach (var option in options)
                {
                    if (option.SalePrice > CommunityRecipeLimits.MaxOptionPrice)
                    {
                        return $"옵션상품 '{option.ProductName}'의 가격이 {Money(CommunityRecipeLimits.MaxOptionPrice)}원을 넘어 레시피로 올릴 수 없습니다.";
                    }

                    if (option.MinRequiredQuantity > CommunityRecipeLimits.MaxOptionQuantity || option.MaxRequiredQuantity > CommunityRecipeLimits.MaxOptionQuantity)
                    {
                        return $"옵션상품 '{option.ProductName}'의 구매 수량은 {CommunityRecipeLimits.MaxOptionQuantity}개까지 레시피에 올릴 수 있습니다.";
                    }
                }
            }

            // Set components are checked only after every option group passes.
            var components = product.SetComponents ?? System.Array.Empty<CommunityRecipeSetComponent>();
            if (components.Count > CommunityRecipeLimits.MaxSetComponents)
            {
                return $"세트메뉴 구성은 {CommunityRecipeLimits.MaxSetComponents}개까지 레시피에 올릴 수 있습니다.";
            }

            foreach (var component in components)
            {
                if (component.SalePrice > CommunityRecipeLimits.MaxPrice || component.Quantity > CommunityRecipeLimits.MaxComponentQuantity)
                {
                    return $"세트 구성 '{component.ProductName}'의 가격·수량이 레시피 상한(단가 {Money(CommunityRecipeLimits.MaxPrice)}원, 수량 {CommunityRecipeLimits.MaxComponentQuantity}개)을 넘습니다.";
                }
            }
        }

        var images = request.Images ?? System.Array.Empty<CounterRecipeImage>();
        if (images.Count > CounterRecipeLimits.MaxImages)
        {
            return $"사진은 {CounterRecipeLimits.MaxImages}장까지 올릴 수 있습니다.";
        }

        // Each four base64 characters decode to about three bytes, so a 1,000,000-character string
        // counts as 750,000 bytes. The 3L forces long arithmetic, which keeps the multiply from
        // overflowing int.
        if (images.Sum(image => ((image.Base64?.Length ?? 0) * 3L) / 4) > CounterRecipeLimits.MaxTotalImageBytes)
        {
            return "레시피 사진이 모두 합쳐 너무 큽니다. 조리 방법의 사진 수를 줄인 뒤 다시 눌러 주세요.";
        }

        // Every "cid:" is removed, and images whose remaining Cid is exactly "photo" are not
        // counted. For example, "cid:photo" is excluded while "cid:step1" or an empty Cid is
        // counted.
        var imageCount = images.Count(image => (image.Cid ?? string.Empty).Replace("cid:", string.Empty, System.StringComparison.Ordinal) != "photo");
        // Each counted image adds CidExpansionPerImage characters. A 5,000-character body with
        // three counted images is checked as 5,000 + 3 × CidExpansionPerImage.
        var bodySize = (request.BodyDeltaJson?.Length ?? 0) + imageCount * CounterRecipeLimits.CidExpansionPerImage;
        if (bodySize > CounterRecipeLimits.MaxBodyDeltaLength)
        {
            return "레시피 내용이 너무 깁니다. 조리 방법을 줄인 뒤 다시 눌러 주세요.";
        }

        return string.Empty;
    }

    /// <summary>
    /// Invariant culture with N0 gives comma thousands separators and no decimals, so 1000000
    /// becomes "1,000,000".
    /// </summary>
    internal static string Money(int value)
    {
        return value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Problem reads only Product, BodyDeltaJson and Images from this request.
/// </summary>
public sealed record CounterRecipeRegisterRequest(
    string ProductId = "",
    CommunityRecipeProduct? Product = null,
    string BodyDeltaJson = "",
    IReadOnlyList<CounterRecipeImage>? Images = null,
    bool Overwrite = false,
    int? OverwriteRevision = null,
    long? OverwriteRecipeId = null);

/// <summary>
/// Cid may carry a "cid:" prefix. Only the length of Base64 is used, to estimate the decoded size.
/// </summary>
public sealed record CounterRecipeImage(string Cid = "", string Base64 = "");
