/*
 * Cleans, bounds and checks text, identifiers, phone numbers, file names, image bytes and
 * rich-text payloads before other code stores or shows them. Plain text flows through
 * NormalizePlainText. NormalizeExternalText adds removal of format controls and quoting of a
 * leading formula character on top of it. Member text is first recomposed from loose Hangul jamo
 * and then NFKC-normalized, so search ranking and exact lookup compare one canonical form. Rich
 * text is either raw markup, streamed through XmlReader against the allow and block sets below, or
 * a base64 zip package whose entries are size-bounded and checked one by one by name and content.
 * All state is static readonly lookup tables that the methods only read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ElbeDex;

public static class InputSecurity
{
    /// <summary>
    /// Used as the fixed cap when an over-long non-markup rich-text payload falls back to plain
    /// text. It is also the default length for TryExtractRichTextPlainText.
    /// </summary>
    public const int MaxPlainTextLength = 2000;
    public const int MaxMessageBodyLength = 2000;
    /// <summary>
    /// Counted in characters for the payload text and the base64 part of a package. The same number
    /// also caps the decompressed byte size of each .xaml package entry. 6 * 1024 * 1024 =
    /// 6,291,456.
    /// </summary>
    public const int MaxReviewBodyLength = 6 * 1024 * 1024;
    /// <summary>
    /// Bounds the decoded zip bytes. The decompression budget in IsSafeXamlPackageBytes is derived
    /// from it as max(4 * 8 MB, 16 MB) = 32 MB.
    /// </summary>
    public const int MaxRichTextPackageBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Besides uploads checked elsewhere, this caps every single zip entry read and each raster
    /// image embedded in a rich-text package.
    /// </summary>
    public const int MaxProductImageBytes = 16 * 1024 * 1024;
    public const int MaxInlineImageBytes = 8 * 1024 * 1024;
    public const int MaxNotificationTitleLength = 160;
    public const int MaxNotificationBodyLength = 1200;
    public const int MaxNotificationMetadataLength = 160;
    public const int MaxDepositorNameLength = 60;
    /// <summary>
    /// Default limit for NormalizePhoneNumberText, counted in characters kept after filtering.
    /// </summary>
    public const int MaxPhoneNumberTextLength = 32;
    /// <summary>
    /// Matched ordinally and case-sensitively at the very start of the trimmed payload. Everything
    /// after it must be base64 of a zip package.
    /// </summary>
    private const string RichTextPackagePrefix = "XamlPackageBase64:";
    /// <summary>
    /// Compared with archive.Entries.Count, so directory entries count toward the limit even though
    /// they are skipped.
    /// </summary>
    private const int MaxXamlPackageEntries = 128;
    /// <summary>
    /// Compared with XmlReader.Depth, which is zero for the root, so elements may sit at depths 0
    /// through 64.
    /// </summary>
    private const int MaxXamlElementDepth = 64;

    /// <summary>
    /// Array order is the Unicode syllable order: an index here is the initial-consonant term in
    /// ComposeHangul, so the 19 entries must keep their positions.
    /// </summary>
    private static readonly char[] HangulChoseong =
    {
        'ㄱ', 'ㄲ', 'ㄴ', 'ㄷ', 'ㄸ', 'ㄹ', 'ㅁ', 'ㅂ', 'ㅃ', 'ㅅ', 'ㅆ',
        'ㅇ', 'ㅈ', 'ㅉ', 'ㅊ', 'ㅋ', 'ㅌ', 'ㅍ', 'ㅎ'
    };

    /// <summary>
    /// 21 vowels in Unicode order. ComposeHangul and TryDecomposeHangul rely on both the count and
    /// these positions.
    /// </summary>
    private static readonly char[] HangulJungseong =
    {
        'ㅏ', 'ㅐ', 'ㅑ', 'ㅒ', 'ㅓ', 'ㅔ', 'ㅕ', 'ㅖ', 'ㅗ', 'ㅘ', 'ㅙ',
        'ㅚ', 'ㅛ', 'ㅜ', 'ㅝ', 'ㅞ', 'ㅟ', 'ㅠ', 'ㅡ', 'ㅢ', 'ㅣ'
    };

    /// <summary>
    /// 28 finals. Index 0 is '\0' for "no final consonant", which TryGetJongseongIndex excludes so
    /// a NUL character is never taken as a final.
    /// </summary>
    private static readonly char[] HangulJongseong =
    {
        '\0', 'ㄱ', 'ㄲ', 'ㄳ', 'ㄴ', 'ㄵ', 'ㄶ', 'ㄷ', 'ㄹ', 'ㄺ', 'ㄻ',
        'ㄼ', 'ㄽ', 'ㄾ', 'ㄿ', 'ㅀ', 'ㅁ', 'ㅂ', 'ㅄ', 'ㅅ', 'ㅆ', 'ㅇ',
        'ㅈ', 'ㅊ', 'ㅋ', 'ㅌ', 'ㅍ', 'ㅎ'
    };

    private static readonly string[] UnsafeRichTextTokens =
    {
        "objectdataprovider",
        "x:class",
        "x:code",
        "system.diagnostics.process",
        "processstartinfo",
        "eventsetter",
        "javascript:",
        "file://",
        "http://",
        "https://"
    };

    /// <summary>
    /// Matched case-insensitively against the dot-including value from Path.GetExtension, so ".PHP"
    /// and ".php" both hit. NormalizeFileName swaps a match for ".dat".
    /// </summary>
    private static readonly HashSet<string> DangerousFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".aspx", ".ashx", ".asmx", ".php", ".phtml", ".jsp", ".jspx", ".asp", ".cer",
        ".config", ".cshtml", ".vbhtml", ".html", ".htm", ".svg", ".js", ".mjs", ".cmd",
        ".bat", ".ps1", ".exe", ".dll", ".scr", ".com"
    };

    /// <summary>
    /// string.Empty lets unprefixed attributes through, since their NamespaceURI is empty. The XAML
    /// language namespace is listed so it may be declared with xmlns, but attributes placed in it
    /// are still rejected in IsSafeXamlDocument.
    /// </summary>
    private static readonly HashSet<string> AllowedXamlNamespaces = new(StringComparer.Ordinal)
    {
        string.Empty,
        "http://schemas.microsoft.com/winfx/2006/xaml/presentation",
        "http://schemas.microsoft.com/winfx/2006/xaml",
        "http://www.w3.org/XML/1998/namespace",
        "http://www.w3.org/2000/xmlns/"
    };

    /// <summary>
    /// Only the first element of a document is checked against this set. Every later element is
    /// checked against AllowedXamlElementNames instead.
    /// </summary>
    private static readonly HashSet<string> AllowedXamlRootElementNames = new(StringComparer.Ordinal)
    {
        "FlowDocument",
        "Section",
        "Paragraph",
        "Span"
    };

    /// <summary>
    /// Matched against the element's local name with an ordinal, case-sensitive comparison, so
    /// "paragraph" does not match "Paragraph".
    /// </summary>
    private static readonly HashSet<string> AllowedXamlElementNames = new(StringComparer.Ordinal)
    {
        "FlowDocument", "Section", "Paragraph", "List", "ListItem", "Table", "TableColumn",
        "TableColumnCollection", "TableRowGroup", "TableRowGroupCollection", "TableRow",
        "TableRowCollection", "TableCell", "TableCellCollection", "BlockUIContainer",
        "InlineUIContainer", "Figure", "Floater", "AnchoredBlock", "Run", "Span", "Bold",
        "Italic", "Underline", "LineBreak", "Hyperlink", "TextDecorationCollection",
        "TextDecoration", "TextEffectCollection", "TextEffect", "Image", "BitmapImage",
        "CroppedBitmap", "FormatConvertedBitmap", "TransformedBitmap", "ColorConvertedBitmap",
        "SolidColorBrush", "LinearGradientBrush", "RadialGradientBrush", "DrawingBrush",
        "ImageBrush", "GradientStop", "GradientStopCollection", "Color", "MatrixTransform",
        "RotateTransform", "ScaleTransform", "SkewTransform", "TranslateTransform", "TransformGroup",
        "Matrix", "Thickness", "CornerRadius", "Pen", "DashStyle", "Border", "TextBlock",
        "StackPanel", "WrapPanel", "DockPanel", "Grid", "RowDefinition", "RowDefinitionCollection",
        "ColumnDefinition", "ColumnDefinitionCollection", "Canvas", "Viewbox", "Separator",
        "Rectangle", "Ellipse", "Line", "Polygon", "Polyline", "Path", "GeometryGroup",
        "CombinedGeometry", "RectangleGeometry", "EllipseGeometry", "LineGeometry",
        "PathGeometry", "StreamGeometry", "PathFigure", "PathFigureCollection",
        "LineSegment", "BezierSegment", "QuadraticBezierSegment", "PolyLineSegment",
        "PolyBezierSegment", "PolyQuadraticBezierSegment", "ArcSegment",
        "PathSegmentCollection", "DrawingImage", "DrawingGroup", "GeometryDrawing",
        "ImageDrawing", "GlyphRunDrawing", "DropShadowEffect", "BlurEffect"
    };

    /// <summary>
    /// Seeded with every allowed element name, then widened with base and helper types. It is
    /// consulted only for the owner half of dotted names such as "TextElement.FontSize" or
    /// "Paragraph.Margin".
    /// </summary>
    private static readonly HashSet<string> AllowedXamlPropertyOwnerNames = new(
        AllowedXamlElementNames,
        StringComparer.Ordinal)
    {
        "TextElement", "Block", "Inline", "FrameworkElement", "FrameworkContentElement",
        "UIElement", "ContentElement", "Typography", "TextOptions", "RenderOptions",
        "NumberSubstitution", "Panel", "VirtualizingStackPanel", "ScrollViewer",
        "KeyboardNavigation", "InputMethod", "AutomationProperties"
    };

    /// <summary>
    /// Case-insensitive, and applied to the property half of both property elements and attributes,
    /// whatever the owner.
    /// </summary>
    private static readonly HashSet<string> BlockedXamlPropertyOrEventNames = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "Resources", "Style", "FocusVisualStyle", "ItemContainerStyle", "ItemContainerStyleSelector",
        "StyleSelector", "Template", "ControlTemplate", "DataTemplate", "ItemTemplate",
        "ItemTemplateSelector", "ItemsPanel", "ContentTemplate", "ContentTemplateSelector",
        "HeaderTemplate", "HeaderTemplateSelector", "CellTemplate", "CellEditingTemplate",
        "DataContext", "BindingGroup", "Command", "CommandParameter", "CommandTarget",
        "CommandBindings", "InputBindings", "Triggers", "Actions", "Setters", "EventSetter",
        "ContextMenu", "ToolTip", "Tag", "ObjectType", "ObjectInstance", "MethodName",
        "MethodParameters", "ConstructorParameters", "XmlDataProvider", "ObjectDataProvider",
        "IsAsync", "BindsDirectlyToSource", "SourceUpdated", "TargetUpdated", "DataChanged",
        "ContentSource", "RoutedEvent", "Handler", "Click", "Loaded", "Initialized",
        "Unloaded", "RequestNavigate", "SizeChanged", "LayoutUpdated", "DataContextChanged",
        "FocusableChanged", "IsEnabledChanged", "IsVisibleChanged", "IsHitTestVisibleChanged",
        "ContextMenuOpening", "ContextMenuClosing", "ToolTipOpening", "ToolTipClosing",
        "ImageFailed", "DownloadCompleted", "DownloadFailed", "DecodeFailed", "Changed",
        "CurrentChanged", "CurrentChanging", "RequestBringIntoView"
    };

    /// <summary>
    /// Gates package entries that are neither metadata nor .xaml. Their bytes must then also carry
    /// a recognized signature in IsSafePackageRasterImageBytes.
    /// </summary>
    private static readonly HashSet<string> AllowedPackageRasterImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".ico", ".wdp"
    };

    public static string NormalizePlainText(string? value, int maxLength, bool allowLineBreaks = true)
    {
        // A zero or negative limit returns empty even for non-empty input.
        if (maxLength <= 0)
        {
            return string.Empty;
        }

        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return string.Empty;
        }

        // Fast path: clean input that already fits is returned without rebuilding it.
        if (raw.Length <= maxLength)
        {
            // Uses the same test as the slow loop below, so input that passes here would come out
            // of that loop unchanged anyway.
            var cleanPath = true;
            foreach (var character in raw)
            {
                if (character == '\0' || (char.IsControl(character) &&
                                          (!allowLineBreaks || character is not ('\t' or '\n' or '\r'))))
                {
                    cleanPath = false;
                    break;
                }
            }

            if (cleanPath)
            {
                return raw;
            }
        }

        var builder = new StringBuilder(Math.Min(raw.Length, maxLength));
        foreach (var character in raw)
        {
            // Length is checked before each character, so once maxLength characters are kept the
            // rest is ignored, including later control characters.
            if (builder.Length >= maxLength)
            {
                break;
            }

            if (character == '\0')
            {
                continue;
            }

            if (char.IsControl(character) && (!allowLineBreaks || character is not ('\r' or '\n' or '\t')))
            {
                // Avoids a second space right after an existing one. A control character at the
                // very start appends a space that the final Trim removes.
                if (builder.Length == 0 || builder[^1] != ' ')
                {
                    builder.Append(' ');
                }

                continue;
            }

            builder.Append(character);
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Keeps only letters, digits and - _ . @ # :, dropping every other character without
    /// replacement; e.g. " ab c!/d " becomes "abcd". char.IsLetterOrDigit is Unicode-aware, so
    /// Hangul letters survive. Returns fallback when nothing survives, but a non-positive maxLength
    /// returns empty rather than fallback.
    /// </summary>
    public static string NormalizeIdentifier(string? value, int maxLength = 80, string fallback = "")
    {
        if (maxLength <= 0)
        {
            return string.Empty;
        }

        var raw = (value ?? string.Empty).Trim();
        var builder = new StringBuilder(Math.Min(raw.Length, maxLength));
        foreach (var character in raw)
        {
            if (builder.Length >= maxLength)
            {
                break;
            }

            if (char.IsLetterOrDigit(character) || character is '-' or '_' or '.' or '@' or '#' or ':')
            {
                builder.Append(character);
            }
        }

        var normalized = builder.ToString().Trim();
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }

    /// <summary>
    /// Removes control characters, all whitespace and the characters \ / &amp; = ? %, keeping other
    /// punctuation; e.g. "kim 01/a?" becomes "kim01a". Blank results yield fallback.
    /// </summary>
    public static string NormalizeMemberIdentifier(string? value, int maxLength = 100, string fallback = "")
    {
        if (maxLength <= 0)
        {
            return string.Empty;
        }

        // Hangul composition and NFKC run before filtering and before the length cut. NFKC can
        // change length, e.g. fullwidth "ＡＢ" becomes "AB", so maxLength applies to the normalized
        // text.
        var raw = NormalizeMemberSearchText(value);
        var builder = new StringBuilder(Math.Min(raw.Length, maxLength));
        foreach (var character in raw)
        {
            if (builder.Length >= maxLength)
            {
                break;
            }

            if (char.IsControl(character) || char.IsWhiteSpace(character) ||
                character is '\\' or '/' or '&' or '=' or '?' or '%')
            {
                continue;
            }

            builder.Append(character);
        }

        var normalized = builder.ToString().Trim();
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }

    /// <summary>
    /// Canonicalizes user-entered member text once, at the service boundary.
    /// Hangul compatibility jamo are composed so a client cannot reach PostgreSQL
    /// as semantically-equivalent but byte-different identifiers.
    /// </summary>
    public static string NormalizeMemberSearchText(string? value)
    {
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return string.Empty;
        }

        // Composition runs before NFKC so that jamo entered one key at a time, such as ㄱ ㅏ ㄴ,
        // become the same precomposed syllable "간" that normal typing produces. NFKC then folds
        // compatibility forms such as fullwidth letters.
        var composed = ComposeHangulCompatibilityJamo(raw);
        return composed.Normalize(NormalizationForm.FormKC);
    }

    /// <summary>
    /// Builds an exact-match key: canonical member text with every whitespace character removed and
    /// invariant upper-casing, e.g. " Kim Min ho " becomes "KIMMINHO". Returns empty for null or
    /// blank input.
    /// </summary>
    public static string NormalizeMemberNameForExactLookup(string? value)
    {
        var normalized = NormalizeMemberSearchText(value);
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (!char.IsWhiteSpace(character))
            {
                builder.Append(character);
            }
        }

        // Avoid culture-specific case rules. Hangul are unaffected;
        // ASCII compares case-insensitively.
        return builder.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Ranks a member against a search keyword.
    /// 0: exact ID, 1: prefix ID, 2: contains ID, 3: normalized Hangul contains,
    /// 4: prefix name, 5: contains name, 6: no match/browse.
    /// </summary>
    public static int GetMemberSearchPriority(string? memberId, string? memberName, string? keyword)
    {
        var normalizedKeyword = NormalizeMemberSearchText(keyword);
        if (string.IsNullOrWhiteSpace(normalizedKeyword))
        {
            return 0;
        }

        var normalizedId = NormalizeMemberSearchText(memberId);
        if (!string.IsNullOrWhiteSpace(normalizedId))
        {
            if (string.Equals(normalizedId, normalizedKeyword, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (normalizedId.StartsWith(normalizedKeyword, StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (normalizedId.Contains(normalizedKeyword, StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            if (ContainsHangulSearchText(normalizedKeyword) &&
                ContainsHangulSearchText(normalizedId))
            {
                return 3;
            }
        }

        // A null name normalizes to empty, which neither starts with nor contains a non-blank
        // keyword, giving 6.
        var normalizedName = NormalizeMemberSearchText(memberName);
        if (normalizedName.StartsWith(normalizedKeyword, StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        return normalizedName.Contains(normalizedKeyword, StringComparison.OrdinalIgnoreCase) ? 5 : 6;
    }

    /// <summary>
    /// Applies NormalizePlainText, then removes the format controls that IsUnsafeFormatControl
    /// picks. When allowLineBreaks is false it also collapses whitespace runs to one space, and it
    /// can quote a leading formula character. NormalizePlainText only turns control characters into
    /// spaces, so Unicode spaces such as no-break space reach this loop and are collapsed here.
    /// </summary>
    public static string NormalizeExternalText(
        string? value,
        int maxLength,
        bool allowLineBreaks = true,
        bool neutralizeFormulaPrefix = true)
    {
        if (maxLength <= 0)
        {
            return string.Empty;
        }

        var cleaned = NormalizePlainText(value, maxLength, allowLineBreaks);
        if (cleaned.Length == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(Math.Min(cleaned.Length, maxLength + 1));
        var pendingSpace = false;
        foreach (var character in cleaned)
        {
            if (builder.Length >= maxLength + 1)
            {
                break;
            }

            if (IsUnsafeFormatControl(character))
            {
                continue;
            }

            // Keep one pending visual separator so removing a bidi override
            // cannot silently join words.
            if (!allowLineBreaks && char.IsWhiteSpace(character))
            {
                if (builder.Length > 0 && !pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = true;
                }

                continue;
            }

            builder.Append(character);
            // pendingSpace can only become true when line breaks are disallowed. With
            // allowLineBreaks true, whitespace is copied unchanged.
            pendingSpace = !allowLineBreaks && character == ' ';
        }

        cleaned = builder.ToString().Trim();
        // The Trim above means value[0] is never whitespace when the prefix is tested.
        if (neutralizeFormulaPrefix && StartsWithSpreadsheetFormulaPrefix(cleaned))
        {
            // Prevent the text from running as a formula if pasted into a spreadsheet.
            cleaned = "'" + cleaned;
        }

        // The cut runs after the quote is added. "=SUM(A1)" with maxLength 8 becomes "'=SUM(A1)"
        // and then "'=SUM(A1".
        return cleaned.Length <= maxLength ? cleaned : cleaned[..maxLength].Trim();
    }

    /// <summary>Keeps only phone-number punctuation and bounds digit count.</summary>
    public static string NormalizePhoneNumberText(string? value, int maxLength = MaxPhoneNumberTextLength)
    {
        if (maxLength <= 0)
        {
            return string.Empty;
        }

        // The first pass gets up to twice maxLength characters to draw from, so spaces and
        // separators dropped below do not use up the budget. Math.Max keeps maxLength if the
        // doubling overflows to a negative value. Formula quoting is off so a leading '+'
        // survives.
        var cleaned = NormalizeExternalText(value, Math.Max(maxLength * 2, maxLength),
            allowLineBreaks: false, neutralizeFormulaPrefix: false);
        // Keeps digits (char.IsDigit accepts any Unicode decimal digit) and + - ( ). Each
        // whitespace run becomes one space and everything else is dropped without a gap. "+82 (10)
        // 1234-5678 ext.9" becomes "+82 (10) 1234-5678 9".
        var builder = new StringBuilder(Math.Min(cleaned.Length, maxLength));
        var pendingSpace = false;
        foreach (var character in cleaned)
        {
            if (builder.Length >= maxLength)
            {
                break;
            }

            if (char.IsDigit(character))
            {
                builder.Append(character);
                pendingSpace = false;
            }
            else if (character is '+' or '-' or '(' or ')')
            {
                builder.Append(character);
                pendingSpace = false;
            }
            else if (char.IsWhiteSpace(character) && builder.Length > 0 && !pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = true;
            }
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// char.IsDigit is Unicode-aware, so non-ASCII decimal digits are kept too. Example: "12-ab-34"
    /// with maxLength 3 gives "123".
    /// </summary>
    public static string NormalizeDigitsOnly(string? value, int maxLength)
    {
        if (maxLength <= 0)
        {
            return string.Empty;
        }

        return new string((value ?? string.Empty).Where(char.IsDigit).Take(maxLength).ToArray());
    }

    /// <summary>
    /// Strips any directory part and replaces invalid and control characters with '_'. It trims
    /// spaces and dots from both ends, swaps dangerous extensions for ".dat", and shortens the name
    /// while keeping its extension. Example: "reports/a.php" becomes "a.dat".
    /// </summary>
    public static string NormalizeFileName(string? fileName, string fallback, int maxLength = 140)
    {
        var baseName = Path.GetFileName(fileName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = fallback;
        }

        var invalidCharacters = Path.GetInvalidFileNameChars();
        baseName = new string(baseName.Select(character =>
            invalidCharacters.Contains(character) || char.IsControl(character) ? '_' : character).ToArray());
        // Path.GetFileName and GetInvalidFileNameChars follow the current platform, so both slash
        // kinds are replaced explicitly.
        baseName = baseName.Replace('/', '_').Replace('\\', '_').Trim(' ', '.');
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = fallback;
        }

        // Downgrade dangerous executable/script extensions to inert data.
        if (IsDangerousFileExtension(Path.GetExtension(baseName)))
        {
            baseName = Path.GetFileNameWithoutExtension(baseName) + ".dat";
        }

        // When the stem is the long part, the extension is kept: a 150-character stem plus ".png"
        // with maxLength 140 becomes the first 136 stem characters plus ".png". When the stem
        // already fits, the last maxLength characters of the whole name are kept instead.
        if (baseName.Length > maxLength)
        {
            var extension = Path.GetExtension(baseName);
            var stem = Path.GetFileNameWithoutExtension(baseName);
            var keepStem = Math.Max(1, maxLength - extension.Length);
            baseName = stem.Length <= keepStem ? baseName[^maxLength..] : stem[..keepStem] + extension;
        }

        return baseName;
    }

    /// <summary>
    /// The extension comes from the content type, else from the file name's extension via
    /// NormalizeImageContentType, else ".png". The stem is re-run through NormalizeFileName and
    /// stripped again, so no inner extension remains. "x.php.png" gives stem "x.php", then "x.dat",
    /// then "x", ending as "x.png". Likewise "my.photo.jpg" ends as "my.jpg".
    /// </summary>
    public static string BuildSafeImageFileName(
        string? fileName,
        string? contentType,
        string fallbackName = "image",
        int maxLength = 140,
        bool allowBmp = true)
    {
        // With no usable name the fallback becomes "image.png", so the stem below falls back to
        // "image".
        var normalized = NormalizeFileName(fileName, fallbackName + ".png", maxLength);
        var extension = GetImageExtension(contentType, normalized, allowBmp);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".png";
        }

        // The final extension always comes from the recognized image type,
        // never from the client-supplied file name.
        var stem = Path.GetFileNameWithoutExtension(normalized);
        stem = NormalizeFileName(stem, fallbackName, Math.Max(1, maxLength - extension.Length));
        stem = Path.GetFileNameWithoutExtension(stem);
        if (string.IsNullOrWhiteSpace(stem))
        {
            stem = fallbackName;
        }

        // Final hard cut leaving room for the extension: maxLength 140 with ".webp" allows 135
        // stem characters.
        var maxStemLength = Math.Max(1, maxLength - extension.Length);
        if (stem.Length > maxStemLength)
        {
            stem = stem[..maxStemLength];
        }

        return stem + extension;
    }

    /// <summary>
    /// Expects the dot-included form that Path.GetExtension returns. Surrounding whitespace is
    /// trimmed, and blank input never counts as dangerous.
    /// </summary>
    public static bool IsDangerousFileExtension(string? extension)
    {
        return !string.IsNullOrWhiteSpace(extension) &&
               DangerousFileExtensions.Contains(extension.Trim());
    }

    /// <summary>
    /// Looks only at labels, never at bytes. A recognized declared type wins, with "image/jpg"
    /// folded into "image/jpeg". Otherwise the file extension decides, and anything else becomes
    /// "application/octet-stream". BMP is accepted from either source only when allowBmp is true.
    /// </summary>
    public static string NormalizeImageContentType(string? contentType, string? fileName = null, bool allowBmp = true)
    {
        var normalized = (contentType ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized == "image/jpg")
        {
            normalized = "image/jpeg";
        }

        if (normalized is "image/png" or "image/jpeg" or "image/webp" or "image/gif" ||
            (allowBmp && normalized == "image/bmp"))
        {
            return normalized;
        }

        return Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".bmp" when allowBmp => "image/bmp",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Returns empty for any unrecognized type. BuildSafeImageFileName then falls back to ".png".
    /// </summary>
    public static string GetImageExtension(string? contentType, string? fileName = null, bool allowBmp = true)
    {
        return NormalizeImageContentType(contentType, fileName, allowBmp) switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/webp" => ".webp",
            "image/gif" => ".gif",
            "image/bmp" when allowBmp => ".bmp",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Checks leading signature bytes in the order GIF, PNG, JPEG, WEBP, BMP and reports the first
    /// match. The GIF branch demands 13 bytes though it reads six, and WEBP skips the four bytes
    /// between its two markers. BMP needs only two matching bytes, relying on the two-byte minimum
    /// checked first. With allowBmp false a BMP returns false.
    /// </summary>
    public static bool TryDetectRasterImageContentType(byte[] imageBytes, bool allowBmp, out string contentType)
    {
        contentType = string.Empty;
        if (imageBytes is null || imageBytes.Length < 2)
        {
            return false;
        }

        if (imageBytes.Length >= 13 &&
            imageBytes[0] == (byte)'G' &&
            imageBytes[1] == (byte)'I' &&
            imageBytes[2] == (byte)'F' &&
            imageBytes[3] == (byte)'8' &&
            (imageBytes[4] == (byte)'7' || imageBytes[4] == (byte)'9') &&
            imageBytes[5] == (byte)'a')
        {
            contentType = "image/gif";
            return true;
        }

        if (imageBytes.Length >= 8 &&
            imageBytes[0] == 0x89 &&
            imageBytes[1] == (byte)'P' &&
            imageBytes[2] == (byte)'N' &&
            imageBytes[3] == (byte)'G' &&
            imageBytes[4] == 0x0D &&
            imageBytes[5] == 0x0A &&
            imageBytes[6] == 0x1A &&
            imageBytes[7] == 0x0A)
        {
            contentType = "image/png";
            return true;
        }

        if (imageBytes.Length >= 3 && imageBytes[0] == 0xFF && imageBytes[1] == 0xD8 && imageBytes[2] == 0xFF)
        {
            contentType = "image/jpeg";
            return true;
        }

        if (imageBytes.Length >= 12 &&
            imageBytes[0] == (byte)'R' &&
            imageBytes[1] == (byte)'I' &&
            imageBytes[2] == (byte)'F' &&
            imageBytes[3] == (byte)'F' &&
            imageBytes[8] == (byte)'W' &&
            imageBytes[9] == (byte)'E' &&
            imageBytes[10] == (byte)'B' &&
            imageBytes[11] == (byte)'P')
        {
            contentType = "image/webp";
            return true;
        }

        if (allowBmp && imageBytes[0] == (byte)'B' && imageBytes[1] == (byte)'M')
        {
            contentType = "image/bmp";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks run in this order: empty, size, signature, then GIF structure. Only GIF gets a
    /// structural walk; other formats pass on their signature alone. The size message uses integer
    /// division, so a 1,572,864-byte limit reads "1MB".
    /// </summary>
    public static bool TryValidateRasterImage(
        byte[] imageBytes,
        int maxBytes,
        bool allowBmp,
        out string detectedContentType,
        out string error)
    {
        detectedContentType = string.Empty;
        error = string.Empty;
        if (imageBytes is null || imageBytes.Length == 0)
        {
            error = "Image data is empty.";
            return false;
        }

        if (imageBytes.Length > maxBytes)
        {
            error = $"Image is too large. Maximum size is {maxBytes / 1024 / 1024:N0}MB.";
            return false;
        }

        if (!TryDetectRasterImageContentType(imageBytes, allowBmp, out detectedContentType))
        {
            error = allowBmp
                ? "Only PNG, JPG, GIF, WEBP, or BMP images are allowed."
                : "Only PNG, JPG, GIF, or WEBP images are allowed.";
            return false;
        }

        // Preserve legitimate animations while bounding GIF dimensions and frames.
        if (detectedContentType == "image/gif" && !IsStructurallyValidGif(imageBytes))
        {
            error = "GIF image data is incomplete, malformed, or exceeds the supported dimensions/frame count.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks the GIF block stream: logical screen size, optional global color table, then
    /// extensions and image descriptors until the trailer. It fails on truncation, unknown blocks,
    /// oversize screens or more than 500 frames. It also fails on frames outside the screen, frames
    /// without a color table, or image data with no sub-block data. Bytes after the trailer are not
    /// read.
    /// </summary>
    private static bool IsStructurallyValidGif(byte[] bytes)
    {
        if (bytes.Length < 14)
        {
            return false;
        }

        // Little-endian 16-bit read, e.g. bytes 0x40 0x01 give 320.
        int Word(int position) => bytes[position] | (bytes[position + 1] << 8);
        var width = Word(6);
        var height = Word(8);
        // Each side must be 1 to 16384 and the area at most 33,554,432 pixels: 8192 x 4096 passes
        // exactly, 16384 x 16384 fails.
        if (width is < 1 or > 16384 || height is < 1 or > 16384 ||
            (long)width * height > 33554432L)
        {
            return false;
        }

        // The packed byte at offset 10 holds the global table flag in its high bit and a size
        // exponent n in its low three bits. A table is 3 * 2^(n+1) bytes; n = 7 gives 768, so
        // blocks start at 13 + 768 = 781.
        var hasGlobalColorTable = (bytes[10] & 0x80) != 0;
        var offset = 13 + (hasGlobalColorTable ? 3 * (1 << ((bytes[10] & 0x07) + 1)) : 0);
        var frameCount = 0;

        // Reads length-prefixed sub-blocks up to a zero-length terminator, advancing the offset
        // shared with the enclosing method. With requireData true, a terminator with no data block
        // before it fails. Running out of bytes fails either way.
        bool SubBlocks(bool requireData)
        {
            var sawData = false;
            while (offset < bytes.Length)
            {
                var size = bytes[offset++];
                if (size == 0)
                {
                    return requireData ? sawData : true;
                }

                if (size > bytes.Length - offset)
                {
                    return false;
                }

                sawData = true;
                offset += size;
            }

            return false;
        }

        // Dispatches on the GIF block introducer: the trailer ends the stream, an extension skips
        // its label and sub-blocks, and anything other than an image descriptor fails.
        while (offset < bytes.Length)
        {
            var intro = bytes[offset++];
            if (intro == 0x3B)
            {
                // A trailer before any frame fails.
                return frameCount > 0;
            }

            if (intro == 0x21)
            {
                if (offset >= bytes.Length) return false;
                offset++; // extension label
                if (!SubBlocks(false)) return false;
                continue;
            }

            // frameCount increments only for an image descriptor whose nine header bytes are
            // present, so the 501st frame fails.
            if (intro != 0x2C || bytes.Length - offset < 9 || ++frameCount > 500)
            {
                return false;
            }

            var left = Word(offset);
            var top = Word(offset + 2);
            var frameWidth = Word(offset + 4);
            var frameHeight = Word(offset + 6);
            // The frame rectangle must fit the logical screen: with width 100, left 90 and frame
            // width 20, 110 > 100 fails.
            if (frameWidth < 1 || frameHeight < 1 ||
                left + frameWidth > width || top + frameHeight > height)
            {
                return false;
            }

            var frameFlags = bytes[offset + 8];
            offset += 9;
            var hasLocalColorTable = (frameFlags & 0x80) != 0;
            // A frame needs either the global table or its own local one.
            if (!hasGlobalColorTable && !hasLocalColorTable)
            {
                return false;
            }

            if (hasLocalColorTable)
            {
                // The offset may pass the end here; the bounds check below catches that.
                offset += 3 * (1 << ((frameFlags & 0x07) + 1));
            }

            if (offset >= bytes.Length || bytes[offset] is < 2 or > 8)
            {
                return false; // LZW minimum code size
            }

            offset++;
            // Image data must hold at least one non-empty sub-block before its terminator.
            if (!SubBlocks(true)) return false;
        }

        // Running out of bytes without a trailer fails.
        return false;
    }

    /// <summary>
    /// Checks existence and the reported file length before reading, so an oversized file is
    /// rejected without loading it. The bytes actually read then go through TryValidateRasterImage,
    /// which repeats the size check. Exceptions from File.ReadAllBytes are not caught here.
    /// </summary>
    public static bool TryReadRasterImageFile(
        string? imagePath,
        int maxBytes,
        bool allowBmp,
        out byte[] imageBytes,
        out string detectedContentType,
        out string error)
    {
        imageBytes = Array.Empty<byte>();
        detectedContentType = string.Empty;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            error = "Image file was not found.";
            return false;
        }

        var info = new FileInfo(imagePath);
        if (info.Length <= 0)
        {
            error = "Image file is empty.";
            return false;
        }

        if (info.Length > maxBytes)
        {
            error = $"Image is too large. Maximum size is {maxBytes / 1024 / 1024:N0}MB.";
            return false;
        }

        imageBytes = File.ReadAllBytes(imagePath);
        return TryValidateRasterImage(imageBytes, maxBytes, allowBmp, out detectedContentType, out error);
    }

    /// <summary>
    /// Returns exactly one of three things: the trimmed input unchanged, empty, or a
    /// NormalizePlainText version. Over-limit packages or markup become empty, while over-limit
    /// plain text is cut to MaxPlainTextLength. Packages are kept only when the decoded zip passes
    /// IsSafeXamlPackageBytes. Other input is kept verbatim when ContainsUnsafeRichTextToken is
    /// false, so control characters are not stripped on that path.
    /// </summary>
    public static string NormalizeRichTextPayload(string? value, int maxCharacters = MaxReviewBodyLength)
    {
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return string.Empty;
        }

        if (raw.Length > maxCharacters)
        {
            return raw.StartsWith(RichTextPackagePrefix, StringComparison.Ordinal) || LooksLikeXmlMarkup(raw)
                ? string.Empty
                : NormalizePlainText(raw, MaxPlainTextLength);
        }

        if (raw.StartsWith(RichTextPackagePrefix, StringComparison.Ordinal))
        {
            var base64 = raw[RichTextPackagePrefix.Length..];
            // This bound uses the fixed MaxReviewBodyLength, not maxCharacters. Malformed base64
            // makes FromBase64String throw, and the catch turns that into empty.
            if (base64.Length > MaxReviewBodyLength)
            {
                return string.Empty;
            }

            try
            {
                return IsSafeXamlPackageBytes(Convert.FromBase64String(base64), MaxRichTextPackageBytes)
                    ? raw
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Accept arbitrary plain text, but retain markup only when it is within the narrow
        // RichTextBox XAML subset after a strict XML parse.
        if (!ContainsUnsafeRichTextToken(raw))
        {
            return raw;
        }

        // Plain text that contains a listed token is not dropped; it is kept after
        // NormalizePlainText with the caller's limit.
        return LooksLikeXmlMarkup(raw)
            ? string.Empty // Unsafe or invalid XAML is discarded.
            : NormalizePlainText(raw, maxCharacters);
    }

    /// <summary>
    /// Validation-only counterpart of NormalizeRichTextPayload. Blank input counts as acceptable,
    /// and over-limit input is rejected outright instead of falling back to plain text. Plain text
    /// with a listed token is rejected instead of normalized, and any decoding or zip error gives
    /// false.
    /// </summary>
    public static bool IsSafeRichTextPayload(string? value)
    {
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return true;
        }

        if (raw.Length > MaxReviewBodyLength)
        {
            return false;
        }

        if (!raw.StartsWith(RichTextPackagePrefix, StringComparison.Ordinal))
        {
            return !ContainsUnsafeRichTextToken(raw);
        }

        var base64 = raw[RichTextPackagePrefix.Length..];
        try
        {
            return IsSafeXamlPackageBytes(Convert.FromBase64String(base64), MaxRichTextPackageBytes);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// For markup, "unsafe" means failing IsSafeXamlDocument and the token list is not used, so
    /// URL-like text inside valid markup does not count here. For other text, any token substring
    /// counts.
    /// </summary>
    private static bool ContainsUnsafeRichTextToken(string value)
    {
        var lower = value.ToLowerInvariant();
        return LooksLikeXmlMarkup(value)
            ? !IsSafeXamlDocument(value, MaxReviewBodyLength)
            : UnsafeRichTextTokens.Any(lower.Contains);
    }

    /// <summary>
    /// Skips leading whitespace and then leading U+FEFF characters before looking for '&lt;', so "
    /// &lt;Paragraph/&gt;" counts as markup.
    /// </summary>
    private static bool LooksLikeXmlMarkup(string value)
    {
        return value.AsSpan().TrimStart().TrimStart('\uFEFF').StartsWith("<", StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts only a readable zip with 1 to 128 entries and at least one .xaml part. Every file
    /// entry needs a relative path without dot segments and a non-empty body. Each must be OPC
    /// metadata, a .xaml part passing IsSafeXamlDocument, or a listed raster image. Any exception,
    /// such as a corrupt archive, returns false.
    /// </summary>
    private static bool IsSafeXamlPackageBytes(byte[] packageBytes, int maxPackageBytes)
    {
        if (packageBytes is null || packageBytes.Length == 0 || packageBytes.Length > maxPackageBytes)
        {
            return false;
        }

        try
        {
            using var stream = new MemoryStream(packageBytes, false);
            using var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true);
            if (archive.Entries.Count <= 0 || archive.Entries.Count > MaxXamlPackageEntries)
            {
                return false;
            }

            // Compression expands independently of the base64 byte payload. Bound both a
            // single entry and cumulative decompression work.
            var remainingDecompressedBytes = Math.Max((long)maxPackageBytes * 4, MaxProductImageBytes);
            var xamlSeen = false;
            foreach (var entry in archive.Entries)
            {
                // Backslashes become slashes before checking. So "..\\a.xaml", "/a.xaml" and
                // "C:a.xaml" are all rejected, while "Xaml/Document.xaml" passes.
                var fullName = entry.FullName.Replace('\\', '/').Trim();
                if (string.IsNullOrEmpty(fullName) ||
                    fullName.StartsWith('/') || fullName.Contains(':') ||
                    fullName.Split('/').Any(segment => segment is "." or ".."))
                {
                    return false;
                }

                // Directory entries are skipped without reading but still count toward the entry
                // limit.
                if (fullName.EndsWith('/'))
                {
                    continue;
                }

                // Each read is capped at the smaller of the remaining budget and 16 MB. An empty
                // file entry is rejected too.
                var chunkLimit = (int)Math.Min(remainingDecompressedBytes, MaxProductImageBytes);
                if (chunkLimit <= 0 || !TryReadBoundedEntryBytes(entry, chunkLimit, out var entryBytes) ||
                    entryBytes.Length == 0)
                {
                    return false;
                }

                remainingDecompressedBytes -= entryBytes.Length;
                if (remainingDecompressedBytes < 0)
                {
                    return false;
                }

                // Compared case-insensitively. The content-types part and any .rels file in any
                // folder must be well-formed XML passing IsSafeOpcXmlMetadata.
                if (fullName.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsSafeOpcXmlMetadata(entryBytes, isRelationships: false))
                    {
                        return false;
                    }

                    continue;
                }

                if (fullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsSafeOpcXmlMetadata(entryBytes, isRelationships: true))
                    {
                        return false;
                    }

                    continue;
                }

                // Every .xaml entry is decoded as UTF-8 and validated, not just the first. The
                // entry byte length must also stay within MaxReviewBodyLength.
                if (fullName.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                {
                    if (entryBytes.Length > MaxReviewBodyLength ||
                        !IsSafeXamlDocument(Encoding.UTF8.GetString(entryBytes), MaxReviewBodyLength))
                    {
                        return false;
                    }

                    xamlSeen = true;
                    continue;
                }

                // Embedded media is allowed, but it must be a recognized raster image.
                var extension = Path.GetExtension(fullName);
                if (!AllowedPackageRasterImageExtensions.Contains(extension))
                {
                    return false;
                }

                if (!IsSafePackageRasterImageBytes(entryBytes))
                {
                    return false;
                }
            }

            return xamlSeen;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects by the entry's declared Length first. It then counts the bytes actually inflated in
    /// 8 KB reads and stops as soon as the total passes maxBytes, before writing that chunk. So
    /// even a header that understates the size cannot push the copy past maxBytes.
    /// </summary>
    private static bool TryReadBoundedEntryBytes(
        System.IO.Compression.ZipArchiveEntry entry,
        int maxBytes,
        out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (entry.Length > maxBytes)
        {
            return false;
        }

        using var stream = entry.Open();
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        var total = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            if (total > maxBytes)
            {
                return false;
            }

            memory.Write(buffer, 0, read);
        }

        bytes = memory.ToArray();
        return true;
    }

    /// <summary>
    /// Metadata parts are limited to 256 KB and parsed without DTDs or external resolution.
    /// Processing instructions, doctypes and entity references fail; a DOCTYPE already makes the
    /// reader throw under Prohibit, and the catch turns that into false. In .rels files, each
    /// Relationship element (matched by local name in any namespace) must be internal and target a
    /// relative path.
    /// </summary>
    private static bool IsSafeOpcXmlMetadata(byte[] xmlBytes, bool isRelationships)
    {
        if (xmlBytes.Length is <= 0 or > 256 * 1024)
        {
            return false;
        }

        try
        {
            using var stream = new MemoryStream(xmlBytes, false);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 256 * 1024,
                MaxCharactersFromEntities = 1024
            });

            while (reader.Read())
            {
                // XmlDeclaration is a separate node type, so a leading "<?xml ...?>" declaration
                // is still accepted.
                if (reader.NodeType is XmlNodeType.ProcessingInstruction or XmlNodeType.DocumentType or XmlNodeType.EntityReference)
                {
                    return false;
                }

                if (!isRelationships || reader.NodeType != XmlNodeType.Element ||
                    reader.LocalName != "Relationship")
                {
                    continue;
                }

                // A missing TargetMode passes, as does "Internal" in any letter case.
                var targetMode = reader.GetAttribute("TargetMode");
                if (!string.IsNullOrEmpty(targetMode) &&
                    !targetMode.Equals("Internal", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Target must be non-blank and free of ':', "//", '\\' and ".." segments:
                // "/Xaml/Document.xaml" passes, "../a.xaml" fails.
                var target = reader.GetAttribute("Target");
                if (string.IsNullOrWhiteSpace(target) ||
                    target.Contains(':') || target.Contains("//", StringComparison.Ordinal) ||
                    target.Contains('\\') || target.Split('/').Any(segment => segment == ".."))
                {
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reuses the shared signature detector with BMP allowed. It then also accepts the TIFF
    /// signatures of both byte orders and the ICO and WDP headers, which that detector does not
    /// know. GIFs here get only the signature check, not IsStructurallyValidGif.
    /// </summary>
    private static bool IsSafePackageRasterImageBytes(byte[] bytes)
    {
        // Four bytes are needed because the extra signatures compare bytes 0 to 3.
        if (bytes is null || bytes.Length < 4 || bytes.Length > MaxProductImageBytes)
        {
            return false;
        }

        if (TryDetectRasterImageContentType(bytes, allowBmp: true, out _))
        {
            return true;
        }

        // TIFF, ICO and WDP signatures.
        if ((bytes[0] == (byte)'I' && bytes[1] == (byte)'I' && bytes[2] == 42 && bytes[3] == 0) ||
            (bytes[0] == (byte)'M' && bytes[1] == (byte)'M' && bytes[2] == 0 && bytes[3] == 42) ||
            (bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 1 && bytes[3] == 0) ||
            (bytes[0] == 0x49 && bytes[1] == 0x49 && bytes[2] == 0xBC && bytes[3] == 0x01))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Streams the document with XmlReader and rejects on the first failure. Failures include
    /// processing instructions, doctypes, entity references, excess depth, and elements outside the
    /// default or WPF presentation namespace. Disallowed root or element names fail, as do dotted
    /// property elements with a disallowed owner or blocked property. So do namespace declarations
    /// of unlisted URIs, attributes in the XAML language namespace, and attribute names or values
    /// failing the block and value checks. Parse errors are caught and return false.
    /// </summary>
    public static bool IsSafeXamlDocument(string xaml, int maxCharacters = MaxReviewBodyLength)
    {
        if (string.IsNullOrWhiteSpace(xaml) || xaml.Length > maxCharacters)
        {
            return false;
        }

        try
        {
            // A leading U+FEFF character is removed before parsing, matching what
            // LooksLikeXmlMarkup skips.
            using var stringReader = new StringReader(xaml.TrimStart('\uFEFF'));
            using var reader = XmlReader.Create(stringReader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = maxCharacters,
                MaxCharactersFromEntities = 1024
            });

            var rootSeen = false;
            while (reader.Read())
            {
                if (reader.NodeType is XmlNodeType.ProcessingInstruction or XmlNodeType.DocumentType or XmlNodeType.EntityReference)
                {
                    return false;
                }

                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                if (reader.Depth > MaxXamlElementDepth)
                {
                    return false;
                }

                // An element in the XAML language namespace, such as x:Code, fails here.
                if (reader.NamespaceURI is not ("" or "http://schemas.microsoft.com/winfx/2006/xaml/presentation"))
                {
                    return false;
                }

                var elementName = reader.LocalName;
                // Only the first element is checked against the root list, and it must still pass
                // the general checks below.
                if (!rootSeen)
                {
                    if (!AllowedXamlRootElementNames.Contains(elementName))
                    {
                        return false;
                    }

                    rootSeen = true;
                }

                // Dotted element names are property elements: "Paragraph.TextIndent" splits into
                // owner "Paragraph" and property "TextIndent". "Paragraph.Resources" fails on the
                // blocked list and "Button.Content" on the owner list. A second dot, as in
                // "A.B.C", also fails.
                var ownerElementName = elementName;
                var ownerAnchor = elementName.IndexOf('.');
                if (ownerAnchor >= 0)
                {
                    var ownerName = elementName[..ownerAnchor];
                    var propertyName = elementName[(ownerAnchor + 1)..];
                    if (string.IsNullOrEmpty(ownerName) || string.IsNullOrEmpty(propertyName) ||
                        propertyName.Contains('.') ||
                        !AllowedXamlPropertyOwnerNames.Contains(ownerName) ||
                        IsBlockedXamlAttributeOrPropertyName(propertyName, ownerName))
                    {
                        return false;
                    }

                    // A property element's attributes belong to its owner type.
                    ownerElementName = ownerName;
                }
                else if (!AllowedXamlElementNames.Contains(elementName))
                {
                    return false;
                }

                if (reader.HasAttributes)
                {
                    for (var index = 0; index < reader.AttributeCount; index++)
                    {
                        reader.MoveToAttribute(index);
                        // Covers both xmlns="..." and xmlns:p="...". The declared URI must be
                        // listed, so a clr-namespace mapping fails.
                        if (reader.Prefix == "xmlns" ||
                            (string.IsNullOrEmpty(reader.Prefix) && reader.LocalName == "xmlns"))
                        {
                            if (!AllowedXamlNamespaces.Contains(reader.Value))
                            {
                                return false;
                            }

                            continue;
                        }

                        // Unprefixed attributes have an empty namespace and pass, and xml:lang or
                        // xml:space pass through the XML namespace. Anything in the XAML language
                        // namespace or an unlisted one fails.
                        if (!AllowedXamlNamespaces.Contains(reader.NamespaceURI) ||
                            reader.NamespaceURI == "http://schemas.microsoft.com/winfx/2006/xaml")
                        {
                            // x:Class/x:Name/x:Code are intentionally rejected here just like
                            // resource dictionaries, commands, triggers, styles, and templates.
                            return false;
                        }

                        var propertyLocalName = reader.LocalName;
                        var propertyOwner = ownerElementName;
                        var propertyName = propertyLocalName;
                        // An attached form like "TextElement.FontSize" is checked against its own
                        // owner, not the element it sits on.
                        var propertyAnchor = propertyLocalName.IndexOf('.');
                        if (propertyAnchor >= 0)
                        {
                            propertyOwner = propertyLocalName[..propertyAnchor];
                            propertyName = propertyLocalName[(propertyAnchor + 1)..];
                            if (string.IsNullOrEmpty(propertyOwner) || string.IsNullOrEmpty(propertyName) ||
                                propertyName.Contains('.') || !AllowedXamlPropertyOwnerNames.Contains(propertyOwner))
                            {
                                return false;
                            }
                        }

                        if (IsBlockedXamlAttributeOrPropertyName(propertyName, propertyOwner) ||
                            !IsSafeXamlAttributeValue(propertyOwner, propertyName, reader.Value))
                        {
                            return false;
                        }
                    }

                    // Returns the reader from the last attribute to the element so the next Read
                    // moves on correctly.
                    reader.MoveToElement();
                }
            }

            // True only when an allowed root element was actually read.
            return rootSeen;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blocks in three tiers. First the explicit set, then "Source" on anything but image-bearing
    /// owners, then whole families by name prefix, e.g. "PreviewMouseDown", "DragEnter", "TouchUp"
    /// or "GotFocus". Prefix matching is case-insensitive and catches any name beginning that way.
    /// </summary>
    private static bool IsBlockedXamlAttributeOrPropertyName(string propertyName, string ownerElementName)
    {
        if (BlockedXamlPropertyOrEventNames.Contains(propertyName))
        {
            return true;
        }

        // Source is only allowed on image owners; input and drag/drop event
        // families are blocked by prefix.
        if (propertyName.Equals("Source", StringComparison.OrdinalIgnoreCase) &&
            ownerElementName is not ("Image" or "BitmapImage" or "CroppedBitmap" or
                "FormatConvertedBitmap" or "TransformedBitmap" or "ColorConvertedBitmap" or
                "ImageDrawing" or "ImageBrush"))
        {
            return true;
        }

        return propertyName.StartsWith("Preview", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("Key", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("TextInput", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("Got", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("Lost", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("Drag", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("Drop", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("Query", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("GiveFeedback", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("Touch", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("Stylus", StringComparison.OrdinalIgnoreCase) ||
               propertyName.StartsWith("Manipulation", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank values pass. NavigateUri must be an absolute http or https URI on a Hyperlink, and
    /// image sources must be relative paths. All other values pass without inspection.
    /// </summary>
    private static bool IsSafeXamlAttributeValue(string ownerElementName, string propertyName, string rawValue)
    {
        var value = (rawValue ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return true;
        }

        // Allow WPF's literal-brace escape, but no markup extensions other than {x:Null}.
        if (value.StartsWith('{') && !value.StartsWith("{}", StringComparison.Ordinal))
        {
            // Exact, case-sensitive match, so "{Binding Path}" or "{StaticResource k}" fail while
            // "{}{literal}" falls through to the checks below.
            return value.Equals("{x:Null}", StringComparison.Ordinal);
        }

        if (propertyName.Equals("NavigateUri", StringComparison.OrdinalIgnoreCase))
        {
            // Only the parsed scheme is checked, so "javascript:" or "mailto:" values and relative
            // paths fail.
            return ownerElementName == "Hyperlink" &&
                   Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        if (propertyName.Equals("UriSource", StringComparison.OrdinalIgnoreCase) ||
            propertyName.Equals("Source", StringComparison.OrdinalIgnoreCase))
        {
            if (ownerElementName is not ("Image" or "BitmapImage" or "CroppedBitmap" or
                "FormatConvertedBitmap" or "TransformedBitmap" or "ColorConvertedBitmap" or
                "ImageDrawing" or "ImageBrush"))
            {
                return false;
            }

            // Relative-only: no ':' rules out schemes and drive letters, and no "//" rules out
            // authority forms. "images/a.png" passes while "C:/a.png" and "a/../b.png" fail.
            return !value.Contains(':') && !value.Contains("//", StringComparison.Ordinal) &&
                   !value.Contains('\\') && !value.Split('/').Any(segment => segment == "..");
        }

        if (propertyName.Equals("BaseUri", StringComparison.OrdinalIgnoreCase))
        {
            if (ownerElementName is not ("Image" or "BitmapImage"))
            {
                return false;
            }

            // The package payload URI is allowed; any other base URI must be relative
            // without traversal.
            if (value.StartsWith("pack://payload:", StringComparison.OrdinalIgnoreCase))
            {
                // Under this prefix only backslashes and any ".." substring are refused, even
                // though the value itself contains ':' and "//".
                return !value.Contains('\\') && !value.Contains("..", StringComparison.Ordinal);
            }

            return !value.Contains(':') && !value.Contains("//", StringComparison.Ordinal) &&
                   !value.Contains('\\') && !value.Split('/').Any(segment => segment == "..");
        }

        return true;
    }

    /// <summary>
    /// Runs NormalizeRichTextPayload first, so anything it rejects returns false. For a package,
    /// only the first .xaml entry in archive order is read. Non-markup text is just normalized.
    /// Markup is loaded into an XDocument and its text is gathered per Paragraph or "p" element,
    /// joined by "\n", with LineBreak or "br" giving "\n". If there are no paragraphs, the whole
    /// root is used. Paragraphs "a" and "b&lt;LineBreak/&gt;c" give "a\nb\nc".
    /// </summary>
    public static bool TryExtractRichTextPlainText(string? value, out string plainText, int maxLength = MaxPlainTextLength)
    {
        plainText = string.Empty;
        var payload = NormalizeRichTextPayload(value);
        if (string.IsNullOrWhiteSpace(payload))
        {
            return false;
        }

        try
        {
            var source = payload;
            if (payload.StartsWith(RichTextPackagePrefix, StringComparison.Ordinal))
            {
                using var stream = new MemoryStream(
                    Convert.FromBase64String(payload[RichTextPackagePrefix.Length..]),
                    writable: false);
                using var archive = new System.IO.Compression.ZipArchive(
                    stream,
                    System.IO.Compression.ZipArchiveMode.Read,
                    leaveOpen: true);
                var xamlEntry = archive.Entries.FirstOrDefault(entry =>
                    entry.FullName.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase));
                // The read is capped at MaxReviewBodyLength bytes.
                if (xamlEntry is null || !TryReadBoundedEntryBytes(xamlEntry, MaxReviewBodyLength, out var xamlBytes))
                {
                    return false;
                }

                source = Encoding.UTF8.GetString(xamlBytes);
            }

            if (!LooksLikeXmlMarkup(source))
            {
                plainText = NormalizePlainText(source, maxLength);
                return !string.IsNullOrWhiteSpace(plainText);
            }

            using var reader = new StringReader(source.TrimStart('\uFEFF'));
            using var xmlReader = XmlReader.Create(reader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxReviewBodyLength,
                MaxCharactersFromEntities = 1024
            });
            var document = XDocument.Load(xmlReader);
            if (document.Root is null)
            {
                return false;
            }

            // Matched by local name only, in any namespace.
            var paragraphs = document.Descendants()
                .Where(element => element.Name.LocalName is "Paragraph" or "p")
                .ToList();
            // When at least one paragraph exists, text outside every paragraph is ignored.
            var blocks = paragraphs.Count > 0 ? paragraphs : new List<XElement> { document.Root };
            var raw = string.Join("\n", blocks.Select(block =>
                string.Concat(block.DescendantNodes().Select(node =>
                    node is XText text ? text.Value :
                    node is XElement element && element.Name.LocalName is "LineBreak" or "br" ? "\n" :
                    string.Empty))));

            // Newlines survive because allowLineBreaks defaults to true. False is returned if
            // nothing but whitespace remains.
            plainText = NormalizePlainText(raw, maxLength);
            return !string.IsNullOrWhiteSpace(plainText);
        }
        catch
        {
            plainText = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// The ranges are the Hangul Jamo, Compatibility Jamo, Jamo Extended-A, precomposed Syllables
    /// and Jamo Extended-B blocks. One matching character is enough.
    /// </summary>
    private static bool ContainsHangulSearchText(string value)
    {
        foreach (var character in value)
        {
            if (character is >= '\u1100' and <= '\u11FF' or >= '\u3130' and <= '\u318F' or
                >= '\uA960' and <= '\uA97F' or >= '\uAC00' and <= '\uD7A3' or >= '\uD7B0' and <= '\uD7FF')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Merges each jamo into the last character already built, left to right, and copies other
    /// characters. Example "ㄱㅏㄴㅏ": ㄱ is appended, ㅏ forms "가", and ㄴ becomes its final, "간". The
    /// last ㅏ pulls ㄴ forward, giving "가나". Existing syllables can also absorb a following jamo, so
    /// "가" plus ㄴ gives "간".
    /// </summary>
    private static string ComposeHangulCompatibilityJamo(string source)
    {
        var builder = new StringBuilder(source.Length);
        foreach (var character in source)
        {
            if (!IsHangulJamo(character))
            {
                builder.Append(character);
                continue;
            }

            AppendHangulJamo(builder, character);
        }

        return builder.ToString();
    }

    private static void AppendHangulJamo(StringBuilder builder, char jamo)
    {
        // Consonants listed only as initials, like ㄸ, still reach AppendHangulConsonant. They
        // cannot become finals there, so they are appended alone.
        if (TryGetJungseongIndex(jamo, out var vowelIndex))
        {
            AppendHangulVowel(builder, jamo, vowelIndex);
            return;
        }

        if (TryGetChoseongIndex(jamo, out _) || TryGetJongseongIndex(jamo, out _))
        {
            AppendHangulConsonant(builder, jamo);
            return;
        }

        builder.Append(jamo);
    }

    /// <summary>
    /// Attaches the consonant as the final of an open syllable ("가" + ㄹ gives "갈"), or grows an
    /// existing final into a cluster ("갈" + ㄱ gives "갉"). Otherwise it is appended as a standalone
    /// jamo, as for "갉" + ㄱ or "가" + ㄸ.
    /// </summary>
    private static void AppendHangulConsonant(StringBuilder builder, char consonant)
    {
        if (builder.Length > 0 && TryDecomposeHangul(
                builder[^1], out var choseongIndex, out var jungseongIndex, out var jongseongIndex))
        {
            if (jongseongIndex == 0 && TryGetJongseongIndex(consonant, out var nextJongseongIndex))
            {
                builder[^1] = ComposeHangul(choseongIndex, jungseongIndex, nextJongseongIndex);
                return;
            }

            if (jongseongIndex > 0 &&
                TryCombineJongseong(HangulJongseong[jongseongIndex], consonant, out var combinedJongseong) &&
                TryGetJongseongIndex(combinedJongseong, out var combinedJongseongIndex))
            {
                builder[^1] = ComposeHangul(choseongIndex, jungseongIndex, combinedJongseongIndex);
                return;
            }
        }

        builder.Append(consonant);
    }

    /// <summary>
    /// Cases run in order. An initial consonant before the vowel forms a syllable ("ㄱ"+ㅏ gives
    /// "가"). An open syllable whose vowel combines is replaced ("고"+ㅏ gives "과"). A closed
    /// syllable's final moves to start a new syllable, splitting clusters ("갉"+ㅏ gives "갈가", "간"+ㅏ
    /// gives "가나"). Two standalone vowels can combine ("ㅗ"+ㅏ gives "ㅘ"). Otherwise the vowel is
    /// appended alone, e.g. "가"+ㅏ.
    /// </summary>
    private static void AppendHangulVowel(StringBuilder builder, char vowel, int vowelIndex)
    {
        if (builder.Length > 0)
        {
            var previous = builder[^1];
            if (TryGetChoseongIndex(previous, out var choseongIndex))
            {
                builder[^1] = ComposeHangul(choseongIndex, vowelIndex, 0);
                return;
            }

            if (TryDecomposeHangul(previous, out choseongIndex, out var jungseongIndex, out var jongseongIndex))
            {
                if (jongseongIndex == 0 &&
                    TryCombineJungseong(HangulJungseong[jungseongIndex], vowel, out var combinedVowel) &&
                    TryGetJungseongIndex(combinedVowel, out var combinedVowelIndex))
                {
                    builder[^1] = ComposeHangul(choseongIndex, combinedVowelIndex, 0);
                    return;
                }

                if (jongseongIndex > 0)
                {
                    var trailingConsonant = HangulJongseong[jongseongIndex];
                    if (TrySplitJongseong(trailingConsonant, out var retainedJongseong, out var nextChoseong) &&
                        TryGetJongseongIndex(retainedJongseong, out var retainedJongseongIndex) &&
                        TryGetChoseongIndex(nextChoseong, out var nextChoseongIndex))
                    {
                        builder[^1] = ComposeHangul(choseongIndex, jungseongIndex, retainedJongseongIndex);
                        builder.Append(ComposeHangul(nextChoseongIndex, vowelIndex, 0));
                        return;
                    }

                    // A single final moves whole to start the new syllable and the previous one
                    // loses its final.
                    if (TryGetChoseongIndex(trailingConsonant, out nextChoseongIndex))
                    {
                        builder[^1] = ComposeHangul(choseongIndex, jungseongIndex, 0);
                        builder.Append(ComposeHangul(nextChoseongIndex, vowelIndex, 0));
                        return;
                    }
                }
            }

            if (TryCombineJungseong(previous, vowel, out var combinedStandaloneVowel))
            {
                builder[^1] = combinedStandaloneVowel;
                return;
            }
        }

        builder.Append(vowel);
    }

    private static bool IsHangulJamo(char value)
    {
        return TryGetChoseongIndex(value, out _) ||
               TryGetJungseongIndex(value, out _) ||
               TryGetJongseongIndex(value, out _);
    }

    private static bool TryGetChoseongIndex(char value, out int index) =>
        TryGetIndex(HangulChoseong, value, out index);

    private static bool TryGetJungseongIndex(char value, out int index) =>
        TryGetIndex(HangulJungseong, value, out index);

    /// <summary>
    /// Index 0 holds '\0' for "no final", so it is treated as not found.
    /// </summary>
    private static bool TryGetJongseongIndex(char value, out int index) =>
        TryGetIndex(HangulJongseong, value, out index) && index > 0;

    private static bool TryGetIndex(char[] values, char value, out int index)
    {
        index = Array.IndexOf(values, value);
        return index >= 0;
    }

    /// <summary>
    /// Standard Unicode formula 0xAC00 + (initial * 21 + vowel) * 28 + final; ㄱ (0), ㅏ (0), ㄴ (4)
    /// gives 0xAC04, "간".
    /// </summary>
    private static char ComposeHangul(int choseongIndex, int jungseongIndex, int jongseongIndex) =>
        (char)(0xAC00 + ((((choseongIndex * 21) + jungseongIndex) * 28) + jongseongIndex));

    private static bool TryDecomposeHangul(
        char value,
        out int choseongIndex,
        out int jungseongIndex,
        out int jongseongIndex)
    {
        // Inverse of ComposeHangul: 11171 is 19 * 21 * 28 - 1, the last syllable offset, and 588
        // is 21 * 28. "간" has offset 4, giving 0, 0, 4. Characters outside the syllable range
        // return false with zero indexes.
        var offset = value - 0xAC00;
        if (offset is < 0 or > 11171)
        {
            choseongIndex = jungseongIndex = jongseongIndex = 0;
            return false;
        }

        choseongIndex = offset / 588;
        jungseongIndex = (offset % 588) / 28;
        jongseongIndex = offset % 28;
        return true;
    }

    /// <summary>
    /// '\0' marks "no combination", so callers test the return value rather than the char.
    /// </summary>
    private static bool TryCombineJungseong(char first, char second, out char combined)
    {
        combined = (first, second) switch
        {
            ('ㅗ', 'ㅏ') => 'ㅘ',
            ('ㅗ', 'ㅐ') => 'ㅙ',
            ('ㅗ', 'ㅣ') => 'ㅚ',
            ('ㅜ', 'ㅓ') => 'ㅝ',
            ('ㅜ', 'ㅔ') => 'ㅞ',
            ('ㅜ', 'ㅣ') => 'ㅟ',
            ('ㅡ', 'ㅣ') => 'ㅢ',
            _ => '\0'
        };
        return combined != '\0';
    }

    private static bool TryCombineJongseong(char first, char second, out char combined)
    {
        combined = (first, second) switch
        {
            ('ㄱ', 'ㅅ') => 'ㄳ',
            ('ㄴ', 'ㅈ') => 'ㄵ',
            ('ㄴ', 'ㅎ') => 'ㄶ',
            ('ㄹ', 'ㄱ') => 'ㄺ',
            ('ㄹ', 'ㅁ') => 'ㄻ',
            ('ㄹ', 'ㅂ') => 'ㄼ',
            ('ㄹ', 'ㅅ') => 'ㄽ',
            ('ㄹ', 'ㅌ') => 'ㄾ',
            ('ㄹ', 'ㅍ') => 'ㄿ',
            ('ㄹ', 'ㅎ') => 'ㅀ',
            ('ㅂ', 'ㅅ') => 'ㅄ',
            _ => '\0'
        };
        return combined != '\0';
    }

    /// <summary>
    /// Inverse of TryCombineJongseong. It is used when a vowel follows a cluster final, so the
    /// cluster's second consonant can open the next syllable.
    /// </summary>
    private static bool TrySplitJongseong(char value, out char first, out char second)
    {
        (first, second) = value switch
        {
            'ㄳ' => ('ㄱ', 'ㅅ'),
            'ㄵ' => ('ㄴ', 'ㅈ'),
            'ㄶ' => ('ㄴ', 'ㅎ'),
            'ㄺ' => ('ㄹ', 'ㄱ'),
            'ㄻ' => ('ㄹ', 'ㅁ'),
            'ㄼ' => ('ㄹ', 'ㅂ'),
            'ㄽ' => ('ㄹ', 'ㅅ'),
            'ㄾ' => ('ㄹ', 'ㅌ'),
            'ㄿ' => ('ㄹ', 'ㅍ'),
            'ㅀ' => ('ㄹ', 'ㅎ'),
            'ㅄ' => ('ㅂ', 'ㅅ'),
            _ => ('\0', '\0')
        };
        return first != '\0';
    }

    /// <summary>
    /// The caller trims first, so value[0] is the first non-whitespace character.
    /// </summary>
    private static bool StartsWithSpreadsheetFormulaPrefix(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value[0] is '=' or '+' or '-' or '@';
    }

    private static bool IsUnsafeFormatControl(char character)
    {
        if (char.GetUnicodeCategory(character) is not System.Globalization.UnicodeCategory.Format)
        {
            return false;
        }

        // Keep broadly harmless default-ignorables (joiners/selectors, SHY, ZWSP and
        // invisible math separators). Remove the left-to-right/bidirectional overrides
        // and isolates which can make copied IDs or text render as a different customer.
        return character is '\u200E' or '\u200F' or '\u202A' or '\u202B' or '\u202C' or
            '\u202D' or '\u202E' or '\u2066' or '\u2067' or '\u2068' or '\u2069' or '\uFEFF';
    }
}
