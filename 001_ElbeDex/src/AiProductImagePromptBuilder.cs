/*
 * Turns an AI product image request into a newline-joined text prompt for an image generator, and
 * works out a pixel size the generator can accept. BuildPrompt normalizes the layout and purpose
 * and sends the product-upscale and menu-tile purposes to their own fixed prompt builders.
 * Otherwise it classifies the request as a menu background, transparent cutout, best card, set
 * menu or slide banner, using the purpose, the target shape and marker phrases in the description
 * or name. Each classification then picks the role, placement, text and output lines.
 * ResolveGenerationSize clamps, snaps and enlarges a target size separately from the prompt.
 */
namespace ElbeDex;

public static class AiProductImagePromptBuilder
{
    public static string BuildPrompt(AiProductImageGenerationRequest request)
    {
        // Layout and purpose are normalized before any comparison, so the layout switch and the
        // purpose checks here and in the Is...Request helpers all see the same values.
        var layout = ProductOrderLayouts.Normalize(request.ThemeLayout);
        var purpose = AiProductImagePurposes.Normalize(request.ImagePurpose);
        // Upscale and menu-tile requests return at once with their own prompts and skip every
        // classification below. The Is...Request helpers also return false for these two purposes,
        // so direct callers get consistent answers.
        if (purpose == "product-upscale") return BuildProductUpscalePrompt(request, layout);
        if (string.Equals(purpose, "menu-tile", StringComparison.OrdinalIgnoreCase))
            return BuildMenuTilePrompt(request, layout);
        // Each field has its own length cap: 120, 80 and 1200 characters, with line breaks allowed
        // only in the description. The helpers reuse the same caps, so their substring checks see
        // identical text.
        var productName = InputSecurity.NormalizePlainText(request.ProductName, 120);
        var category = InputSecurity.NormalizePlainText(request.Category, 80);
        var description = InputSecurity.NormalizePlainText(request.Description, 1200, allowLineBreaks: true);
        var isMenuBackground = IsMenuBackgroundRequest(request);
        // A best card is selected either by purpose or by a marker phrase in the description, so a
        // caller that cannot set the purpose can still ask for one through the text.
        var isBestCard = string.Equals(purpose, "best", StringComparison.OrdinalIgnoreCase)
            || description.Contains("Purpose: best menu card image", StringComparison.OrdinalIgnoreCase);
        var isSlideBanner = IsSlideBannerRequest(request);
        // Set-menu styling applies only to slide banners; a set product in an ordinary thumbnail
        // slot keeps the normal product wording.
        var isSetMenu = isSlideBanner && IsSetMenuImageRequest(productName, category, description);
        var isTransparentCutout = IsTransparentCutoutRequest(request);
        // A cutout ignores the layout entirely. Otherwise premium-dark has two moods depending on
        // whether the request is a slide, and any unrecognized layout falls through to the default
        // mood.
        var themeMood = isTransparentCutout
            ? "isolated studio product cutout, crisp object boundary, no background, no shadow, clean catalog lighting"
            : layout switch
            {
                "premium-dark" when !isSlideBanner => "premium dark PC cafe menu style, charcoal black background, cyan rim light, glossy modern food photography, dramatic but clean",
                "premium-dark" => "premium PC cafe slide style, visibly lit deep blue and cyan background, glossy modern food photography, dramatic but never blank or black",
                "premium-cafe" => "premium cafe PC room food menu style, deep forest green and warm gold atmosphere, cream highlights, polished Korean cafe food photography",
                "orange-promo" => "bright Korean snack promotion menu style, warm cream base, vivid orange accent, cheerful but clean",
                "best-top3-banner" => "bright Korean TOP 3 best menu banner style, warm orange promotion background, ranked food-card composition, cheerful but clean",
                "category-shelf" => "clean Korean PC cafe category shelf menu style, warm cream base, soft orange accent, bright food product rows, polished and readable",
                "compact" => "clean compact menu card style, bright neutral background, simple composition, high readability at small thumbnail size",
                _ => "friendly Korean PC cafe menu style, clean bright product thumbnail, appetizing studio lighting"
            };
        // Any non-blank CurrentImageBase64 counts as a reference photo; its content is not
        // inspected here.
        var hasReference = !string.IsNullOrWhiteSpace(request.CurrentImageBase64);
        var referenceInstruction = hasReference
            ? "Use the provided real product photo as the primary identity reference. Preserve the actual product type, silhouette, colors, packaging/container shape, label layout, and visible brand/product markings when they exist in the reference. Restyle only the lighting, background, crop, and menu-thumbnail presentation. Do not substitute it with a similar product, imagined product, or different flavor/package."
            : "Create a new product image from the product information.";
        // The role line is chosen in precedence order: menu background, then cutout, then the
        // reference-or-new-image instruction.
        var sourceRoleInstruction = isMenuBackground
            ? "Create a full-screen menu background image for the selected product menu category."
            : isTransparentCutout
                ? "Create one isolated product cutout image for a kiosk equipment rental card."
            : referenceInstruction;
        // Precedence here is background, cutout, best card, set menu, slide, then the default
        // thumbnail margin. A cutout never overlaps the others, because IsTransparentCutoutRequest
        // rejects background, best and slide requests. The remaining flags can be true together,
        // and then the earlier branch wins.
        var placementInstruction = isMenuBackground
                ? "Create an atmospheric full-bleed background for a menu board. The requested scene must be visible, but keep the center and card areas calm, low-detail, and readable. Use subtle depth, soft lighting, tasteful texture, and generous negative space. Do not make it look like a product photo card or a top banner."
            : isTransparentCutout
                ? "Create one centered equipment object only. Use a transparent alpha background if possible. If transparency is unavailable, use a perfectly flat pure white background only. Do not add shadows, floor, table, reflections, gradients, props, or scenery. Leave clean margin around the object."
            : isBestCard
                ? "Create a polished best-menu recommendation card image: appetizing food/product photography with a richer promotional composition than a normal thumbnail. Keep the product large and clear, with clean background space and no UI. The image must work inside a TOP 3 / best-menu card while remaining separate from the normal product thumbnail."
            : isSetMenu
                ? "Create one complete landscape promotional set-menu slide: the bundled set must be the hero, with multiple included foods/drinks grouped together on a shared tray or platter. The image should immediately read as a value combo set menu, not a single-item product. Integrate the product group, background, lighting, atmosphere, and requested title/description typography across the entire frame. Keep all important food and text inside a comfortable safe area with about 8 to 12 percent breathing room from every edge."
                : isSlideBanner
                    ? "Create one complete landscape promotional slide: integrate the product, background, lighting, atmosphere, and the requested product title/description typography across the entire frame. Keep all important food and text inside a comfortable safe area with about 8 to 12 percent breathing room from every edge. Avoid oversized close-ups."
                : "Make the product centered with enough safe margin for cropping. Leave a little background visible around the product so it feels spacious rather than tightly zoomed.";
        // Text rules follow the same precedence. Only set-menu and slide requests ask for rendered
        // Korean text, and the reference case lets existing package markings stay instead of
        // banning all text.
        var noTextInstruction = isMenuBackground
            ? "No readable text, no menu labels, no prices, no UI, and no logos in the background image."
            : isTransparentCutout
                ? "No readable text, no labels, no prices, no UI, no logos, no watermark, no people, and no hands."
            : isBestCard
                ? "No readable text, no prices, no badges, no UI, no labels, no logos, and no watermark in this best-menu card image."
            : isSetMenu
                ? "Render only the requested Korean title and short description exactly as provided. If the provided title includes 세트, make that title word visually prominent. Do not add separate component labels, SET badges, prices, romanized text, fake characters, or extra readable text."
                : isSlideBanner
                    ? "Render only the requested Korean title and short description exactly as provided. Do not romanize, translate, misspell, stylize into fake characters, or add extra text. Keep Hangul large, clean, high contrast, and easy to read."
                    : hasReference
                        ? "No people, no hands, no prices, no UI, no badges, no advertisement copy, and no watermark. Do not invent new readable text. Original package brand/product markings that are visible in the provided reference may remain only as part of the actual packaging."
                        : "No people, no hands, no brand logos, no watermark, no UI, no readable text in the image.";
        // The canvas line comes from the raw ThemeLayout and appears only for slides that are not
        // also menu backgrounds. Otherwise it is an empty string, which the final filter removes.
        var canvasInstruction = isSlideBanner && !isMenuBackground
            ? ProductOrderLayoutCanvasProfile.BuildSlideCanvasInstruction(request.ThemeLayout)
            : string.Empty;

        // Blank and whitespace-only entries are dropped before joining, so optional lines that
        // resolve to string.Empty leave no gaps. Every size shown in the text is raised to at
        // least 1 with Math.Max.
        return string.Join("\n", new[]
        {
            sourceRoleInstruction,
            "Product name: " + productName,
            "Category: " + category,
            "Description: " + description,
            "Theme: " + ProductOrderLayouts.ToDisplayName(layout),
            "Visual mood: " + themeMood,
            isBestCard ? "Best-menu image use: this is a separate best/recommendation image, so make it more premium, more appetizing, and more promotion-ready than the regular product image while still showing the same product." : string.Empty,
            isSetMenu ? "Set-menu emphasis: make the full bundle feel generous, complete, and clearly composed from multiple included items. Use non-text visual cues such as shared serving trays, balanced item grouping, and promotion-style accent shapes." : string.Empty,
            isMenuBackground
                ? $"Target full client product order window background: {Math.Max(1, request.TargetWidth)} x {Math.Max(1, request.TargetHeight)} px."
            : isSlideBanner
                    ? $"Target slide generation canvas: {Math.Max(1, request.TargetWidth)} x {Math.Max(1, request.TargetHeight)} px, the final selected-layout aspect ratio."
                    : $"Target client menu image slot: {Math.Max(1, request.TargetWidth)} x {Math.Max(1, request.TargetHeight)} px.",
            isSlideBanner
                ? "The saved slide is fitted to the selected layout. Build a complete landscape composition with all essential content inside the final aspect-ratio safe area."
                : "The final composition must fit this exact aspect ratio without important food elements being cropped.",
            placementInstruction,
            canvasInstruction,
            isSlideBanner ? "Quality guard: never output a blank black or near-black slide. Use a visible, fully lit background with readable high-contrast Korean text." : string.Empty,
            noTextInstruction,
            "No people, no hands, no brand logos, no watermark, no UI controls.",
            isMenuBackground
                ? "Output a polished background plate suitable behind product cards in a PC cafe ordering menu."
                : isSetMenu && !isBestCard
                    ? "Output a polished commercial set-menu hero slide suitable for a PC cafe ordering menu."
                    : isTransparentCutout
                        ? "Output a PNG-style transparent product cutout suitable for overlaying on dark and light kiosk card backgrounds."
                    : isBestCard
                    ? "Output a polished best-menu card image suitable for the highlighted recommendation area of a PC cafe ordering menu."
                : "Output a polished commercial food/product photo suitable for a PC cafe ordering menu."
        }.Where(line => !string.IsNullOrWhiteSpace(line)));
    }

    /// <summary>
    /// Upscale and menu-tile purposes return false before any check. Otherwise the request is a
    /// background if the purpose is menu-background, if the description has the background marker
    /// phrase, or if the product name contains 메뉴 배경.
    /// </summary>
    public static bool IsMenuBackgroundRequest(AiProductImageGenerationRequest request)
    {
        var purpose = AiProductImagePurposes.Normalize(request.ImagePurpose);
        if (purpose == "menu-tile" || purpose == "product-upscale") return false;
        var productName = InputSecurity.NormalizePlainText(request.ProductName, 120);
        var description = InputSecurity.NormalizePlainText(request.Description, 1200, allowLineBreaks: true);
        return string.Equals(purpose, "menu-background", StringComparison.OrdinalIgnoreCase)
            || description.Contains("Purpose: menu background image", StringComparison.OrdinalIgnoreCase)
            || productName.Contains("메뉴 배경", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A request is a slide by purpose, by description marker, or by shape alone when width exceeds
    /// 1.3 times height. For example, 1920 x 1080 qualifies because 1080 * 1.3 = 1404 is below
    /// 1920, while 1200 x 1000 does not because 1300 exceeds 1200.
    /// </summary>
    public static bool IsSlideBannerRequest(AiProductImageGenerationRequest request)
    {
        var purpose = AiProductImagePurposes.Normalize(request.ImagePurpose);
        if (purpose == "menu-tile" || purpose == "product-upscale") return false;
        var description = InputSecurity.NormalizePlainText(request.Description, 1200, allowLineBreaks: true);
        return string.Equals(purpose, "slide", StringComparison.OrdinalIgnoreCase)
            || request.TargetWidth > request.TargetHeight * 1.3
            || description.Contains("full-bleed hero banner", StringComparison.OrdinalIgnoreCase)
            || description.Contains("슬라이드", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A cutout needs one of three description phrases and is refused whenever the request is
    /// already a background, best card or slide, so cutout styling never mixes with those modes.
    /// </summary>
    public static bool IsTransparentCutoutRequest(AiProductImageGenerationRequest request)
    {
        var purpose = AiProductImagePurposes.Normalize(request.ImagePurpose);
        if (purpose == "menu-tile" || purpose == "product-upscale") return false;
        var description = InputSecurity.NormalizePlainText(request.Description, 1200, allowLineBreaks: true);
        // This repeats BuildPrompt's best-card rule. The two must stay in step, or BuildPrompt
        // could treat one request as both a cutout and a best card.
        var isBestCard = string.Equals(AiProductImagePurposes.Normalize(request.ImagePurpose), "best", StringComparison.OrdinalIgnoreCase)
            || description.Contains("Purpose: best menu card image", StringComparison.OrdinalIgnoreCase);
        return !IsMenuBackgroundRequest(request)
            && !isBestCard
            && !IsSlideBannerRequest(request)
            && (description.Contains("transparent background", StringComparison.OrdinalIgnoreCase)
                || description.Contains("product cutout", StringComparison.OrdinalIgnoreCase)
                || description.Contains("kiosk equipment rental", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Raises non-positive targets to 1 and then applies the generator size rules; for example,
    /// 1920 x 1080 becomes 1920 x 1088.
    /// </summary>
    public static (int Width, int Height) ResolveGenerationSize(int targetWidth, int targetHeight)
        => NormalizeGptImage2Size(Math.Max(1, targetWidth), Math.Max(1, targetHeight));

    /// <summary>
    /// Throws InvalidOperationException when no reference image is supplied, because an upscale has
    /// no source to restore. The description goes in as an unlabelled line.
    /// </summary>
    private static string BuildProductUpscalePrompt(AiProductImageGenerationRequest request, string layout)
    {
        if (string.IsNullOrWhiteSpace(request.CurrentImageBase64))
            throw new InvalidOperationException("Product image upscaling requires the original image.");
        return string.Join("\n", new[]
        {
            "Edit the supplied product photo as an identity-preserving high-quality upscale and restoration, never as a new product or promotional banner.",
            "Product name (identity context only, do not render as added text): " + InputSecurity.NormalizePlainText(request.ProductName, 120),
            "Category: " + InputSecurity.NormalizePlainText(request.Category, 80),
            InputSecurity.NormalizePlainText(request.Description, 1200, allowLineBreaks: true),
            $"Target product order card: {Math.Max(1, request.TargetWidth)} x {Math.Max(1, request.TargetHeight)} px. Match this aspect ratio with comfortable safe margins around the entire product or complete set.",
            "Presentation context: " + ProductOrderLayouts.ToDisplayName(layout) + ". Preserve the source composition and product identity; only improve clarity, lighting and distracting background artifacts.",
            "Use high output quality. Preserve original packaging and visible markings, but never invent text or add a title, description, prices, UI, badges, people, hands or a watermark. Return one restored product image."
        });
    }

    private static string BuildMenuTilePrompt(AiProductImageGenerationRequest request, string layout)
    {
        // Both sides are raised to at least 1, so the ratio below never divides by zero.
        var width = Math.Max(1, request.TargetWidth);
        var height = Math.Max(1, request.TargetHeight);
        // For example, 1200 x 800 gives landscape and 1.5, and 1000 x 1000 gives square and 1. The
        // invariant culture keeps a dot as the decimal separator on any locale, and the format
        // drops trailing zeros.
        var orientation = width > height ? "landscape" : width < height ? "portrait" : "square";
        var ratio = ((double)width / height).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        var hasReference = !string.IsNullOrWhiteSpace(request.CurrentImageBase64);
        return string.Join("\n", new[]
        {
            "Create a complete product photograph for one individually sized PC cafe menu tile.",
            "Product name: " + InputSecurity.NormalizePlainText(request.ProductName, 120),
            "Category: " + InputSecurity.NormalizePlainText(request.Category, 80),
            "Product description and requested composition: " + InputSecurity.NormalizePlainText(request.Description, 1200, allowLineBreaks: true),
            "Theme: " + ProductOrderLayouts.ToDisplayName(layout),
            $"Target menu tile image canvas: {width} x {height} px, {orientation}, aspect ratio {ratio}:1.",
            "Compose for this exact target aspect ratio. Keep the entire intended product or complete set of items comfortably inside the canvas, with useful breathing room on every edge.",
            "Preserve the requested product identity, important food details, packaging and any included items. Extend the scene or background naturally to fit the canvas; avoid oversized close-ups and cropped products.",
            hasReference
                ? "Use the provided real product photo as the primary identity reference. Preserve its actual shape, colors, packaging and visible product markings while adapting lighting and composition to the target canvas."
                : "Create the product from the supplied product information with appetizing lighting and a clean, readable composition.",
            "Use a complete, visibly lit background that complements the selected menu theme. Keep the product clear at thumbnail size.",
            "No prices, promotional headings, UI controls, people, hands or watermark. Keep any existing package markings only as part of the referenced physical product.",
            "Output one finished image whose composition fits the requested menu tile canvas."
        });
    }

    /// <summary>
    /// Any single marker is enough: one of three English phrases in the description, or 세트 in the
    /// product name or category, all matched case-insensitively.
    /// </summary>
    private static bool IsSetMenuImageRequest(string productName, string category, string description)
    {
        return description.Contains("Product type: set menu", StringComparison.OrdinalIgnoreCase)
            || description.Contains("combo bundle", StringComparison.OrdinalIgnoreCase)
            || description.Contains("Set components:", StringComparison.OrdinalIgnoreCase)
            || productName.Contains("세트", StringComparison.OrdinalIgnoreCase)
            || category.Contains("세트", StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildSlideCropSafeInstruction(int targetWidth, int targetHeight, bool isSlideBanner)
    {
        if (!isSlideBanner || targetWidth <= 0 || targetHeight <= 0)
            return string.Empty;

        var generationSize = ResolveGenerationSize(targetWidth, targetHeight);
        var generationWidth = generationSize.Width;
        var generationHeight = generationSize.Height;
        var targetAspect = targetWidth / (double)targetHeight;
        var generationAspect = generationWidth / (double)generationHeight;
        if (!(targetAspect <= generationAspect))
            return "Keep the food and all Korean text clear, centered, and fully visible, with generous background on every side so the image can be displayed without cropping in wider client layouts.";

        return "Keep the entire composition comfortably inside the frame. Do not place text or food close to the edges.";
    }

    /// <summary>
    /// Clamps each side to 64..2048 and snaps both to multiples of 16. It then limits the aspect
    /// ratio to 3:1 either way by growing the short side, and scales small sizes up toward 655,360
    /// pixels.
    /// </summary>
    private static (int Width, int Height) NormalizeGptImage2Size(int width, int height)
    {
        var normalizedWidth = Math.Clamp(width, 64, 2048);
        var normalizedHeight = Math.Clamp(height, 64, 2048);

        // Math.Round defaults to banker's rounding, so exact halves go to the even multiple. For
        // example, 1080 / 16 = 67.5 rounds to 68, giving 1088.
        normalizedWidth = Math.Max(16, (int)Math.Round(normalizedWidth / 16d) * 16);
        normalizedHeight = Math.Max(16, (int)Math.Round(normalizedHeight / 16d) * 16);

        var ratio = normalizedWidth / (double)normalizedHeight;
        // Only the short side changes. For example, 2048 x 64 has ratio 32, so the height becomes
        // ceil(2048 / 3) = 683, rounded up to 688, giving 2048 x 688.
        if (ratio > 3d)
            normalizedHeight = Math.Min(2048, Math.Max(64, RoundUpToUnit((int)Math.Ceiling(normalizedWidth / 3d), 16)));
        else if (ratio < 1d / 3d)
            normalizedWidth = Math.Min(2048, Math.Max(64, RoundUpToUnit((int)Math.Ceiling(normalizedHeight / 3d), 16)));

        var pixels = (long)normalizedWidth * normalizedHeight;
        const long MinPixels = 655360;
        // Both sides are multiplied by the square root of the pixel shortfall, which keeps the
        // ratio, then rounded up to 16 and capped at 2048. For example, 400 x 300 snaps to 400 x
        // 304 (121,600 pixels); the scale is about 2.3215, giving 929 to 944 and 706 to 720, so
        // 944 x 720.
        if (pixels < MinPixels)
        {
            var scale = Math.Sqrt(MinPixels / (double)Math.Max(1, pixels));
            normalizedWidth = Math.Min(2048, RoundUpToUnit((int)Math.Ceiling(normalizedWidth * scale), 16));
            normalizedHeight = Math.Min(2048, RoundUpToUnit((int)Math.Ceiling(normalizedHeight * scale), 16));
        }

        return (normalizedWidth, normalizedHeight);
    }

    /// <summary>
    /// Rounds up to the next multiple of unit, with a floor of one unit: 929 with unit 16 gives
    /// 944, and 0 gives 16.
    /// </summary>
    private static int RoundUpToUnit(int value, int unit)
        => Math.Max(unit, ((value + unit - 1) / unit) * unit);
}
