/*
 * Maps free-form image purpose text onto one of six canonical keys, folding several aliases into
 * Best, Slide and MenuBackground.
 */
namespace ElbeDex;

public static class AiProductImagePurposes
{
    public const string Product = "product";
    public const string Best = "best";
    public const string Slide = "slide";
    public const string MenuBackground = "menu-background";
    public const string MenuTile = "menu-tile";
    public const string ProductUpscale = "product-upscale";

    public static string Normalize(string? purpose)
    {
        // Matching happens after trimming and lowercasing, so " Hero-Slide " gives Slide. Null,
        // blank and any unknown value fall to Product.
        return (purpose ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Best or "best-menu" or "best-image" or "recommendation" => Best,
            Slide or "hero-slide" or "product-slide" or "slide-product" => Slide,
            MenuBackground or "background" or "menu_bg" or "menu-bg" => MenuBackground,
            MenuTile => MenuTile,
            ProductUpscale => ProductUpscale,
            _ => Product
        };
    }
}
