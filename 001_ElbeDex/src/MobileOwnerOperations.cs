/*
 * Validates and applies edits from a mobile owner client to kiosk board posts, product notices,
 * order settings and catalog products, all held as immutable snapshot records. The read methods
 * (Notices, Products, OrderSettings) return views along with SHA-256 revision strings. Each Apply
 * method recomputes the revision from the current snapshots and rejects a stale or missing one
 * with 409. It rejects invalid input with 400 and returns new snapshots built with ToList and
 * with-expressions, leaving the ones passed in unchanged. Rich-text bodies go out as plain text
 * through NoticeText, and a plain-text body echoed back unchanged keeps the stored rich payload.
 */
namespace ElbeDex;

public static class MobileOwnerOperations
{
    /// <summary>
    /// Hashes the JSON serialization of any value with SHA-256 and returns it as uppercase hex (64
    /// characters). Values that serialize identically get the same revision, which makes it usable
    /// as an optimistic-concurrency token.
    /// </summary>
    public static string Revision<T>(T value)
        => Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value)));

    /// <summary>
    /// A null or empty expected revision is rejected the same way as a mismatch, so a client must
    /// echo the revision it last read. Both cases become a 409 conflict.
    /// </summary>
    private static void RequireRevision(string expected, string actual)
    {
        if (string.IsNullOrEmpty(expected) || expected != actual)
        {
            throw new MobileOwnerManagementException(
                409, "카운터 또는 다른 기기에서 변경되었습니다. 새로고침 후 다시 저장해 주세요.");
        }
    }
    /// <summary>
    /// Turns any failed validation into a 400 carrying the given user-facing message.
    /// </summary>
    private static void Require(bool valid, string message)
    {
        if (!valid)
        {
            throw new MobileOwnerManagementException(400, message);
        }
    }
    /// <summary>
    /// Null always fails, even when the text is not required. Required additionally rejects
    /// whitespace-only text: Text("  ", 10) is true, but Text("  ", 10, true) is false.
    /// </summary>
    private static bool Text(string? value, int max, bool required = false)
        => value != null && value.Length <= max && (!required || !string.IsNullOrWhiteSpace(value));
    /// <summary>
    /// Accepts only exact 24-hour "HH:mm" in the invariant culture, so "09:05" passes while "9:05"
    /// or "09:05:00" fails.
    /// </summary>
    private static bool Clock(string? value)
        => TimeOnly.TryParseExact(
            value, "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _);

    /// <summary>
    /// The board revision covers categories and posts, and the product revision covers the enabled
    /// flag and product posts. Both are hashed from the raw stored bodies, so converting the text
    /// for display does not change them. Null lists become empty, and each body is replaced by its
    /// NoticeText form.
    /// </summary>
    public static MobileOwnerNoticeSnapshot Notices(
        KioskBoardSnapshot board, ProductDisplaySettingsSnapshot display)
        => new(
            Revision(new
            {
                board.Categories,
                board.Posts
            }),
            Revision(new
            {
                display.ProductNoticeEnabled,
                display.ProductNoticePosts
            }),
            board.Categories ?? Array.Empty<KioskBoardCategorySnapshot>(),
            (board.Posts ?? Array.Empty<KioskBoardPostSnapshot>())
                .Select(p => p with
                {
                    Detail = NoticeText(p.Detail)
                })
                .ToList(),
            display.ProductNoticeEnabled,
            (display.ProductNoticePosts ?? Array.Empty<ProductNoticePostSnapshot>())
                .Select(p => p with
                {
                    Body = NoticeText(p.Body),
                    ScheduleDays = p.ScheduleDays ?? Array.Empty<string>()
                })
                .ToList());

    /// <summary>
    /// Converts stored rich text into plain text for the mobile view. Payloads that fail the safety
    /// check, exceed the size limits or cannot be parsed get the fixed placeholder pointing to the
    /// counter.
    /// </summary>
    public static string NoticeText(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return string.Empty;
        }
        if (!InputSecurity.IsSafeRichTextPayload(content))
        {
            return "[본문을 카운터에서 확인해 주세요.]";
        }
        try
        {
            // In package form, the text after the prefix is base64 for a zip archive, and the
            // first entry whose name ends in .xaml supplies the markup.
            if (content.StartsWith("XamlPackageBase64:", StringComparison.Ordinal))
            {
                var raw = Convert.FromBase64String(content["XamlPackageBase64:".Length..]);
                if (raw.Length > InputSecurity.MaxRichTextPackageBytes) return "[본문을 카운터에서 확인해 주세요.]";
                using var package = new System.IO.Compression.ZipArchive(
                    new MemoryStream(raw), System.IO.Compression.ZipArchiveMode.Read);
                var entry = package.Entries.FirstOrDefault(e =>
                    e.FullName.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase));
                // entry.Length is only the size the archive declares, so the loop below also
                // counts the bytes actually inflated and stops once they pass the limit.
                if (entry == null || entry.Length > InputSecurity.MaxRichTextPackageBytes) return "[본문을 카운터에서 확인해 주세요.]";
                using var stream = entry.Open();
                using var decoded = new MemoryStream();
                var buffer = new byte[8192]; var total = 0; int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    if (total > InputSecurity.MaxRichTextPackageBytes) return "[본문을 카운터에서 확인해 주세요.]";
                    decoded.Write(buffer, 0, read);
                }
                decoded.Position = 0;
                using var reader = new StreamReader(decoded);
                content = reader.ReadToEnd();
            }
            // Content that does not start with markup after leading whitespace is treated as plain
            // text and returned unchanged.
            if (!content.TrimStart().StartsWith('<')) return content;
            // DTDs are refused and no resolver is set, so entities are neither expanded nor
            // fetched, and the character cap bounds the parsed document.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = InputSecurity.MaxRichTextPackageBytes
            };
            using var xml = System.Xml.XmlReader.Create(new StringReader(content), settings);
            var document = System.Xml.Linq.XDocument.Load(xml);
            // Each Paragraph (XAML) or p (HTML) element becomes one line. For example,
            // <Paragraph>Hi<LineBreak/>there</Paragraph><Paragraph>Bye</Paragraph> yields
            // "Hi\nthere\nBye". When there is no paragraph, the whole root's text is used instead.
            var blocks = document.Descendants()
                .Where(e => e.Name.LocalName is "Paragraph" or "p")
                .ToList();
            var text = string.Join("\n", (blocks.Count > 0 ? blocks : [document.Root!])
                .Select(p => string.Concat(p.DescendantNodes().Select(n => n switch
                {
                    System.Xml.Linq.XText t => t.Value,
                    System.Xml.Linq.XElement e when e.Name.LocalName is "LineBreak" or "br" => "\n",
                    _ => string.Empty
                }))))
                .Trim();
            // Markup with no text at all, such as a body holding only images, gets the image-post
            // label instead of an empty string.
            return text.Length > 0 ? text : "[이미지 게시글]";
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or FormatException or InvalidDataException)
        {
            // Malformed XML, bad base64 and corrupt zip data fall back to the placeholder. Other
            // exception types propagate to the caller.
            return "[본문을 카운터에서 확인해 주세요.]";
        }
    }

    public static KioskBoardSnapshot ApplyBoardPost(
        KioskBoardSnapshot board, ProductDisplaySettingsSnapshot display,
        MobileOwnerNoticeUpdate request)
    {
        // The kind and action check runs before the revision check, so a wrong action yields 400
        // even when the revision is also stale.
        Require(request.Kind == "board" && request.Action is "upsert" or "delete", "게시글 작업을 확인해 주세요.");
        var current = Notices(board, display);
        RequireRevision(request.Revision, current.BoardRevision);
        Require(Text(request.TargetId, 80, true), "게시글 번호를 확인해 주세요.");
        // Works on a copied list so that removals and replacements leave the incoming snapshot
        // untouched.
        var posts = (board.Posts ?? Array.Empty<KioskBoardPostSnapshot>()).ToList();
        if (request.Action == "delete")
        {
            // Delete matches the post id exactly and returns 404 when nothing was removed.
            if (posts.RemoveAll(p => p.PostId == request.TargetId) == 0)
            {
                throw new MobileOwnerManagementException(404, "게시글을 찾을 수 없습니다.");
            }
        }
        else
        {
            var post = request.Post;
            // Checks that the submitted id equals the target, that field lengths fit and the body
            // passes the safety check, and that the category exists on the board.
            Require(post != null && post.PostId == request.TargetId
                && Text(post.Title, 90, true)
                && Text(post.Detail, 20000, true)
                && InputSecurity.IsSafeRichTextPayload(post.Detail)
                && Text(post.Badge, 18)
                && Text(post.PublishedDate, 20)
                && (board.Categories ?? Array.Empty<KioskBoardCategorySnapshot>())
                    .Any(c => c.CategoryId == post.CategoryId),
                "분류, 제목(90자), 본문(20,000자)을 확인해 주세요.");
            var index = posts.FindIndex(p => p.PostId == request.TargetId);
            // Notices sent the client the NoticeText of each body, so an unedited body comes back
            // equal to that plain text. In that case the stored rich payload is kept and its
            // formatting survives; any other body replaces it as submitted.
            if (index >= 0 && post!.Detail == NoticeText(posts[index].Detail))
            {
                post = post with { Detail = posts[index].Detail };
            }
            if (index < 0)
            {
                // The 500 cap applies only when adding, so replacing an existing post still works
                // at the limit.
                Require(posts.Count < 500, "게시글은 최대 500개를 저장할 수 있습니다.");
                posts.Add(post!);
            }
            else
            {
                posts[index] = post!;
            }
        }
        return board with { Posts = posts };
    }

    public static ProductDisplaySettingsSnapshot ApplyProductNotice(
        KioskBoardSnapshot board, ProductDisplaySettingsSnapshot display,
        MobileOwnerNoticeUpdate request)
    {
        Require(request.Kind == "product"
            && request.Action is "upsert" or "delete" or "settings",
            "상품공지 작업을 확인해 주세요.");
        // The revision also covers the enabled flag, so a settings change and a notice edit
        // conflict with each other.
        RequireRevision(request.Revision, Notices(board, display).ProductRevision);
        // The settings action only toggles visibility and returns before the target id is checked
        // or any notice is touched.
        if (request.Action == "settings")
        {
            Require(request.Enabled.HasValue, "상품공지 표시 여부를 확인해 주세요.");
            return display with { ProductNoticeEnabled = request.Enabled!.Value };
        }
        Require(Text(request.TargetId, 80, true), "상품공지 번호를 확인해 주세요.");
        var posts = (display.ProductNoticePosts ?? Array.Empty<ProductNoticePostSnapshot>()).ToList();
        if (request.Action == "delete")
        {
            if (posts.RemoveAll(p => p.NoticeId == request.TargetId) == 0)
            {
                throw new MobileOwnerManagementException(404, "상품공지를 찾을 수 없습니다.");
            }
        }
        else
        {
            var notice = request.ProductNotice;
            // With scheduling on, start and end must be HH:mm, with start no later than end.
            // Zero-padded times compare correctly as strings, so "09:00" to "18:30" passes and
            // "18:30" to "09:00" fails. Days must number 1 to 7 and be from the lowercase set.
            // Display mode must be all, manned or unmanned.
            Require(
                notice != null && notice.NoticeId == request.TargetId
                && Text(notice.Title, 100, true)
                && Text(notice.Body, 20000, true)
                && InputSecurity.IsSafeRichTextPayload(notice.Body)
                && Text(notice.Summary, 1000)
                && Text(notice.PublishedDate, 20)
                && (!notice.UseSchedule
                    || (Clock(notice.ScheduleStartTime)
                        && Clock(notice.ScheduleEndTime)
                        && string.CompareOrdinal(
                            notice.ScheduleStartTime,
                            notice.ScheduleEndTime) <= 0
                        && notice.ScheduleDays is { Count: > 0 and <= 7 }
                        && notice.ScheduleDays.All(d => new[]
                        {
                            "mon", "tue", "wed", "thu", "fri", "sat", "sun"
                        }.Contains(d))))
                && new[] { "all", "manned", "unmanned" }
                    .Contains(notice.DisplayTimeMode),
                "제목, 본문과 공지 표시시간을 확인해 주세요.");
            var index = posts.FindIndex(p => p.NoticeId == request.TargetId);
            // Applies the same round-trip rule as board posts: an unchanged plain-text body keeps
            // the stored rich body.
            if (index >= 0 && notice!.Body == NoticeText(posts[index].Body))
            {
                notice = notice with { Body = posts[index].Body };
            }
            if (index < 0)
            {
                // The cap applies only to new notices, not to replacements.
                Require(posts.Count < 500, "상품공지는 최대 500개를 저장할 수 있습니다.");
                posts.Add(notice!);
            }
            else
            {
                posts[index] = notice!;
            }
        }
        return display with { ProductNoticePosts = posts };
    }

    /// <summary>
    /// Copies the editable fields of a catalog item and turns null option groups and set components
    /// into empty lists.
    /// </summary>
    public static MobileOwnerEditableProduct Editable(ProductCatalogItemSnapshot p)
        => new(
            p.ProductId, p.Category, p.ProductName, p.ProductKind, p.SalePrice,
            p.DiscountPrice, p.PurchasePrice, p.Description, p.Barcode,
            p.SellOnCustomerPc, p.SellOnPrepaidDevice, p.IsSaleEnabled,
            p.SaleStartTime, p.SaleEndTime, p.SaleDays, p.IsOptionMenuEnabled,
            p.OptionGroups ?? Array.Empty<ProductOptionGroupSnapshot>(),
            p.SetComponents ?? Array.Empty<ProductSetComponentSnapshot>());

    /// <summary>
    /// Values are read through the policy helpers, so the limit count shown and hashed is the
    /// normalized one, not the raw stored value.
    /// </summary>
    public static MobileOwnerOrderSettings OrderSettings(
        ProductDisplaySettingsSnapshot display)
        => new(
            ProductOrderSettingsPolicy.IsRequestEnabled(display),
            ProductOrderSettingsPolicy.IsLimitEnabled(display),
            ProductOrderSettingsPolicy.NormalizeLimitCount(display.ProductOrderLimitCount),
            ProductBankTransferPolicy.IsEnabled(display),
            display.ShowSoldOutProductsInClient,
            display.ShowPreparationStatusInClient);

    /// <summary>
    /// The catalog revision covers categories and every editable product view, so a change to any
    /// product makes a pending ApplyProduct conflict. Order settings get their own revision, which
    /// ApplyOrderSettings checks.
    /// </summary>
    public static MobileOwnerProductSettingsSnapshot Products(
        ProductCatalogSnapshot catalog, ProductDisplaySettingsSnapshot display)
    {
        var editable = catalog.Products.Select(Editable).ToList();
        var settings = OrderSettings(display);
        return new(Revision(new { catalog.Categories, editable }),
            Revision(settings), catalog.Categories, editable, settings);
    }

    public static ProductDisplaySettingsSnapshot ApplyOrderSettings(
        ProductDisplaySettingsSnapshot display,
        MobileOwnerOrderSettingsUpdate request)
    {
        // Recomputes the same settings revision that Products returns, so the client must send
        // what it last received.
        RequireRevision(request.Revision, Revision(OrderSettings(display)));
        var next = request.Settings;
        // A null Settings also fails this pattern, which makes the later next! safe.
        Require(next is { LimitCount: >= 1 and <= 3 }, "주문건수 제한은 1~3건으로 설정해 주세요.");
        return display with
        {
            ProductOrderRequestEnabled = next!.RequestEnabled,
            ProductOrderLimitEnabled = next.LimitEnabled,
            ProductOrderLimitCount = next.LimitCount,
            BankTransferEnabled = next.BankTransferEnabled,
            ShowSoldOutProductsInClient = next.ShowSoldOutProducts,
            ShowPreparationStatusInClient = next.ShowPreparationStatus
        };
    }

    public static ProductCatalogSnapshot ApplyProduct(
        ProductCatalogSnapshot catalog, ProductDisplaySettingsSnapshot display,
        MobileOwnerProductUpdate request)
    {
        // Any change to any product, or to the categories, since the client read the catalog
        // invalidates this request.
        RequireRevision(request.Revision, Products(catalog, display).Revision);
        var product = request.Product;
        Require(product != null, "수정할 상품을 확인해 주세요.");
        // Looks up the product by exact id and returns 404 when it is missing.
        var current = catalog.Products.FirstOrDefault(item =>
            item.ProductId == product!.ProductId)
            ?? throw new MobileOwnerManagementException(404, "상품을 찾을 수 없습니다.");
        // The kind cannot change, the category must exist, and prices must fall between 0 and
        // 100,000,000 with the discount at most the sale price. Sale times must be HH:mm. A null
        // SaleDays fails because a lifted comparison with null is false, which guards the
        // SaleDays! that follows.
        Require(
            product!.ProductKind == current.ProductKind
            && catalog.Categories.Contains(product.Category)
            && Text(product.ProductName, 200, true)
            && product.SalePrice is >= 0 and <= 100000000
            && product.DiscountPrice >= 0 && product.DiscountPrice <= product.SalePrice
            && product.PurchasePrice is >= 0 and <= 100000000
            && Text(product.Description, 10000)
            && Text(product.Barcode, 200)
            && Clock(product.SaleStartTime)
            && Clock(product.SaleEndTime)
            && product.SaleDays?.Count <= 7
            && product.SaleDays!.All(IsSaleDay),
            "상품명, 분류, 가격과 판매시간을 확인해 주세요.");
        // Null option or component lists fail here, so the checks below can enumerate them.
        Require(
            product.OptionGroups is { Count: <= 40 }
            && product.SetComponents is { Count: <= 100 },
            "옵션 또는 세트 구성을 확인해 주세요.");
        // The id lookup ignores case, so references in options and components resolve regardless
        // of letter case.
        var ids = catalog.Products.ToDictionary(
            item => item.ProductId, StringComparer.OrdinalIgnoreCase);
        // Each component must be an existing non-set product other than this one, with a quantity
        // from 1 to 100.
        Require(
            product.SetComponents.All(c => c is not null
                && ids.TryGetValue(c.ProductId, out var item)
                && c.ProductId != product.ProductId
                && !ProductCatalogProductKinds.IsSet(item.ProductKind)
                && c.Quantity is > 0 and <= 100),
            "세트 구성은 다른 단일·옵션 상품과 1~100개 수량을 선택해 주세요.");
        Require(product.ProductKind != "set" || product.SetComponents.Count > 0,
            "세트 구성상품을 추가해 주세요.");
        // A group max of 0 skips the comparison with the min; otherwise the max must be at least
        // the min. Each option needs a max of at least max(1, min) and at most 100, so min 0 needs
        // max ≥ 1 and min 3 needs max ≥ 3. Option ids must be unique within a group, as must group
        // ids and component ids.
        Require(
            product.OptionGroups.All(g => g is not null
                && Text(g.GroupId, 80, true) && Text(g.GroupName, 100, true)
                && g.MinRequiredQuantity is >= 0 and <= 100
                && g.MaxSelectableQuantity is >= 0 and <= 100
                && (g.MaxSelectableQuantity == 0
                    || g.MaxSelectableQuantity >= g.MinRequiredQuantity)
                && g.Options is { Count: > 0 and <= 100 }
                && g.Options.All(o => o is not null
                    && ids.TryGetValue(o.ProductId, out var item)
                    && item.ProductId != product.ProductId
                    && !ProductCatalogProductKinds.IsSet(item.ProductKind)
                    && o.MinRequiredQuantity >= 0
                    && o.MaxRequiredQuantity >= Math.Max(1, o.MinRequiredQuantity)
                    && o.MaxRequiredQuantity <= 100)
                && g.Options.Select(o => o.ProductId).Distinct().Count()
                    == g.Options.Count)
            && product.OptionGroups.Select(g => g.GroupId).Distinct().Count()
                == product.OptionGroups.Count
            && product.SetComponents.Select(c => c.ProductId).Distinct().Count()
                == product.SetComponents.Count,
            "옵션 그룹명, 선택 개수와 구성상품을 확인해 주세요.");
        // Starts from the stored item, so ProductId and ProductKind stay as stored. Option and
        // component names are taken from the catalog rather than the request, and the product name
        // is trimmed.
        var updated = current with
        {
            Category = product.Category,
            ProductName = product.ProductName.Trim(),
            SalePrice = product.SalePrice,
            DiscountPrice = product.DiscountPrice,
            PurchasePrice = product.PurchasePrice,
            Description = product.Description,
            Barcode = product.Barcode,
            SellOnCustomerPc = product.SellOnCustomerPc,
            SellOnPrepaidDevice = product.SellOnPrepaidDevice,
            IsSaleEnabled = product.IsSaleEnabled,
            SaleStartTime = product.SaleStartTime,
            SaleEndTime = product.SaleEndTime,
            SaleDays = product.SaleDays,
            IsOptionMenuEnabled = product.IsOptionMenuEnabled,
            OptionGroups = product.OptionGroups
                .Select(g => g with
                {
                    Options = g.Options.Select(o => o with
                    {
                        ProductName = ids[o.ProductId].ProductName
                    }).ToList()
                }).ToList(),
            SetComponents = product.SetComponents
                .Select(c => c with
                {
                    ProductName = ids[c.ProductId].ProductName
                }).ToList()
        };
        // Swaps the matching product into a new list and leaves the order of the other products
        // unchanged.
        return catalog with
        {
            Products = catalog.Products.Select(item =>
                item.ProductId == updated.ProductId ? updated : item).ToList()
        };
    }

    /// <summary>
    /// An entry is accepted when the day name ProductSaleSchedule extracts is one of the seven
    /// Korean weekday names. If the entry contains '|', the start and end times extracted from it
    /// must also parse as HH:mm.
    /// </summary>
    private static bool IsSaleDay(string day)
        => new[] { "월", "화", "수", "목", "금", "토", "일" }
            .Contains(ProductSaleSchedule.GetDayName(day))
        && (!day.Contains('|')
            || (Clock(ProductSaleSchedule.GetSaleStartTime(day, ""))
                && Clock(ProductSaleSchedule.GetSaleEndTime(day, ""))));
}
