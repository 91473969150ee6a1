using System.Collections.Generic;

namespace ElbeDex
{
    /// <summary>
    /// 웹페이지 UI에서 관리 가능한 커뮤니티 레시피 대상 상품 정보
    /// </summary>
    /// <param name="ProductKind">상품 유형 (\"single\" 또는 \"set\")</param>
    /// <param name="ProductName">상품명</param>
    /// <param name="Category">상품 분류</param>
    /// <param name="SalePrice">상품 금액</param>
    /// <param name="DiscountPrice">할인 금액</param>
    /// <param name="Description">개요</param>
    /// <param name="ImageUrl">대표 이미지 URL</param>
    /// <param name="FeatureTags">추가 기능 태그 목록</param>
    /// <param name="IsOptionMenuEnabled">옵션 메뉴 사용 여부</param>
    /// <param name="OptionGroups">옵션 메뉴 그룹 목록</param>
    /// <param name="SetComponents">세트 구성품 목록</param>
    /// <param name="DistributorName">정보 제공자명</param>
    /// <param name="DistributorSiteUrl">정보 제공 사이트</param>
    /// <returns>
    /// 단품/세트 범용 상품 정보 입력 및 수정에 대응하는 레코드를 반환
    /// </returns>
    public sealed record CommunityRecipeProduct(
        string ProductKind              = "single",
        string ProductName              = "",
        string Category                 = "",
        int    SalePrice                = 0,
        int    DiscountPrice            = 0,
        string Description              = "",
        string ImageUrl                 = "",
        IReadOnlyList<string>? FeatureTags  = null,
        bool   IsOptionMenuEnabled       = false,
        IReadOnlyList<CommunityRecipeOptionGroup>? OptionGroups = null,
        IReadOnlyList<CommunityRecipeSetComponent>? SetComponents = null,
        string DistributorName          = "",
        string DistributorSiteUrl       = ""
    );

    /// <summary>
    /// 커뮤니티 레시피 상품의 옵션 메뉴 그룹 정보
    /// </summary>
    /// <param name="GroupName">그룹명</param>
    /// <param name="MinRequiredQuantity">최소 선택 개수</param>
    /// <param name="MaxSelectableQuantity">최대 선택 개수</param>
    /// <param name="Options">그룹 하위 옵션 목록</param>
    /// <returns>
    /// 커뮤니티 레시피 옵션 메뉴 그룹 정보 구조에 대응하는 레코드를 반환
    /// </returns>
    public sealed record CommunityRecipeOptionGroup(
        string GroupName            = "",
        int MinRequiredQuantity     = 0,
        int MaxSelectableQuantity   = 0,
        IReadOnlyList<CommunityRecipeOptionItem>? Options = null
    );

    /// <summary>
    /// 커뮤니티 레시피 상품의 옵션 상세 정보
    /// </summary>
    /// <param name="ProductName">옵션 상품명</param>
    /// <param name="SalePrice">옵션 상품 판매가</param>
    /// <param name="MinRequiredQuantity">옵션별 최소 수량</param>
    /// <param name="MaxRequiredQuantity">옵션별 최대 수량</param>
    /// <param name="DistributorName">옵션 유통사</param>
    /// <param name="DistributorSiteUrl">옵션 유통사 사이트 식별 키</param>
    /// <returns>
    /// 커뮤니티 레시피 옵션 상세 구조에 대응하는 레코드를 반환
    /// </returns>
    public sealed record CommunityRecipeOptionItem(
        string ProductName          = "",
        int SalePrice               = 0,
        int MinRequiredQuantity     = 0,
        int MaxRequiredQuantity     = 1,
        string DistributorName      = "",
        string DistributorSiteUrl   = ""
    );

    /// <summary>
    /// 커뮤니티 레시피 세트 구성품 정보
    /// </summary>
    /// <param name="ProductName">세트 구성품 상품명</param>
    /// <param name="Quantity">세트 구성 수량</param>
    /// <param name="SalePrice">세트 구성품 판매가</param>
    /// <param name="DistributorName">세트 구성품 유통처</param>
    /// <param name="DistributorSiteUrl">세트 구성품 유통처 사이트 식별 키</param>
    /// <returns>
    /// 커뮤니티 레시피 세트 구성품 구조에 대응하는 레코드를 반환
    /// </returns>
    public sealed record CommunityRecipeSetComponent(
        string  ProductName     = "",
        int     Quantity        = 1,
        int     SalePrice       = 0,
        string  DistributorName = "",
        string  DistributorSiteUrl = ""
    );
}
