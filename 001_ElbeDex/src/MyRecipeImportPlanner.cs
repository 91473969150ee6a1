using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// Decides, for a <c>my-recipes</c> item, which store product the operator intends to publish the
/// recipe to. Pure logic — no network, no UI.
/// </summary>
/// <remarks>
/// <para>
/// The rule is: a recipe that remembers a product connection publishes to that product by default.
/// Without a connection, a single product with the same name is proposed, flagged as a name match
/// only; several such products leave the choice to the operator, and none proposes a new product.
/// </para>
/// <para>
/// A product id is only trusted together with the current store: an id left over from editing must
/// not send a different store's recipe to an unrelated product.
/// </para>
/// </remarks>
public static class MyRecipeImportPlanner
{
  /// <summary>Bulk publish is capped so one click can never rewrite most of the menu unreviewed.</summary>
  public const int MaxPerRun = 30;

  /// <summary>
  /// These labels are shown to the operator as the reason a target was chosen; Plan copies one into
  /// each target it adds.
  /// </summary>
  public const string ReasonSource = "카운터에서 이 레시피를 올린 상품";
  public const string ReasonLinked = "지난번에 이 레시피를 가져온 상품";
  public const string ReasonName = "이름만 같은 상품 — 가격·설명이 레시피 값으로 바뀝니다";
  public const string ReasonManual = "직접 고른 상품";
  public const string ReasonCreate = "매장에 같은 상품이 없어 새 상품으로 등록합니다";

  /// <summary>
  /// Change-row labels for parts of a product. The planner deliberately skips these two when
  /// counting product changes, as they are presentation, not the product's name, price, or meaning.
  /// </summary>
  public const string PhotoRowLabel = "상품 사진";
  public const string DocumentRowLabel = "조리 방법";
  public const string SaleRowLabel = "판매";

  /// <summary>
  /// The recipe already opened its own product — for example an earlier run published it with
  /// "make the product now" before the link was saved. Editing that product avoids creating it again.
  /// </summary>
  public const string ReasonCreatedExists = "이 레시피로 만든 상품이 이미 있어 그 상품을 고칩니다";

  /// <summary>
  /// Ids compare trimmed and case-insensitively, and a blank id never equals anything, not even
  /// another blank id, so two unset connections are never treated as the same product.
  /// </summary>
  private static bool SameId(string left, string right)
  {
    var a = (left ?? string.Empty).Trim();
    var b = (right ?? string.Empty).Trim();
    return a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// A blank name matches nothing, so a recipe with no name and no title never name-matches an
  /// unnamed product.
  /// </summary>
  private static bool SameName(string left, string right)
  {
    var a = (left ?? string.Empty).Trim();
    return a.Length > 0 && string.Equals(a, (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>Whether the recipe belongs to a store other than the current one.</summary>
  public static bool IsOtherStore(MyRecipeStoreListItem item, string storeId)
    => item.IsOtherStore || (!string.IsNullOrWhiteSpace(item.SourceStoreId) && !SameId(item.SourceStoreId, storeId));

  /// <summary>Drops the counter connection of a recipe that belongs to another store.</summary>
  public static MyRecipeStoreListItem ForStore(MyRecipeStoreListItem item, string storeId)
  {
    if (!IsOtherStore(item, storeId)) return item;
    // Already stripped: returning the same instance avoids building an identical copy on every
    // call.
    if (item.IsOtherStore && item.SourceProductId == string.Empty && item.CounterRevision == 0) return item;
    // The counter connection and its revision are cleared together, so a stale revision can never
    // count as synced against an unrelated product.
    return item with { SourceProductId = string.Empty, CounterRevision = 0, IsOtherStore = true };
  }

  /// <summary>The recipe's product name, falling back to its title.</summary>
  public static string RecipeProductName(MyRecipeStoreListItem item)
  {
    var name = (item.Product?.ProductName ?? string.Empty).Trim();
    return name.Length > 0 ? name : (item.Title ?? string.Empty).Trim();
  }

  /// <summary>A single-item rule and an option-group rule are not interchangeable products.</summary>
  public static bool SameKindFamily(string recipeKind, string productKind)
    => ProductCatalogProductKinds.IsOption(recipeKind) == ProductCatalogProductKinds.IsOption(productKind);

  /// <summary>The highest revision already synced from this recipe to the given product.</summary>
  public static int SyncedRevisionFor(MyRecipeStoreListItem item, string targetProductId)
  {
    var revision = 0;
    // Source and linked may name the same product; the larger of the two revisions wins, and a
    // negative revision counts as 0.
    if (SameId(targetProductId, item.SourceProductId))
      revision = Math.Max(revision, Math.Max(0, item.CounterRevision));
    if (SameId(targetProductId, item.LinkedProductId))
      revision = Math.Max(revision, Math.Max(0, item.LinkedRevision));
    return revision;
  }

  public static MyRecipeImportTarget TargetOf(ProductCatalogItemSnapshot product, MyRecipeStoreListItem item, string matchKind, string reason)
    => new(
      product.ProductId ?? string.Empty,
      (product.ProductName ?? string.Empty).Trim(),
      (product.Category ?? string.Empty).Trim(),
      product.SalePrice,
      product.DiscountPrice,
      ProductCatalogProductKinds.Normalize(product.ProductKind),
      matchKind,
      reason,
      SyncedRevisionFor(item, product.ProductId));

  /// <summary>The product this recipe itself created in the store, if it is in the catalog.</summary>
  public static ProductCatalogItemSnapshot CreatedProduct(ProductCatalogSnapshot catalog, MyRecipeStoreListItem item, string storeId)
  {
    // A recipe without a positive id has no created-product id to look up.
    if (item.RecipeId <= 0L) return null;
    var id = MyRecipeSyncApplier.CreatedProductId(storeId, item.RecipeId);
    return (catalog.Products ?? Array.Empty<ProductCatalogItemSnapshot>())
      .FirstOrDefault(product => SameId(product.ProductId, id));
  }

  /// <summary>
  /// The target for a product the operator picked by hand, reusing the plan's own target for it when
  /// the plan already lists that product.
  /// </summary>
  public static MyRecipeImportTarget ManualTarget(ProductCatalogItemSnapshot product, MyRecipeImportPlan plan, MyRecipeStoreListItem item)
    => plan.Targets.FirstOrDefault(target => SameId(target.ProductId, product.ProductId))
       ?? TargetOf(product, item, "manual", ReasonManual);

  /// <summary>
  /// Decides the publish target. Order matters: a connection the recipe already owns wins over a
  /// name guess, and a single name guess wins over creating a new product.
  /// </summary>
  public static MyRecipeImportPlan Plan(ProductCatalogSnapshot catalog, MyRecipeStoreListItem item, string storeId)
  {
    // Strip another store's counter connection first, so every lookup below sees only connections
    // valid for this store.
    item = ForStore(item, storeId);
    var products = catalog.Products ?? Array.Empty<ProductCatalogItemSnapshot>();
    var targets = new List<MyRecipeImportTarget>();
    // When source and linked are the same product, it is labelled "linked" here, because Add keeps
    // the first label a product receives.
    var sameId = SameId(item.SourceProductId, item.LinkedProductId);
    var source = Add(
      CatalogProduct(item.SourceProductId),
      sameId ? "linked" : "source",
      sameId ? ReasonLinked : ReasonSource);
    // Add returns the target already listed for a product, so a repeated product keeps its first
    // label and stays listed once.
    var linked = Add(CatalogProduct(item.LinkedProductId), "linked", ReasonLinked);
    var created = item.RecipeId > 0L
      ? Add(CatalogProduct(MyRecipeSyncApplier.CreatedProductId(storeId, item.RecipeId)), "linked", ReasonLinked)
      : null;
    var recipeName = RecipeProductName(item);
    // A recipe without a product counts as "single", so it only name-matches products outside the
    // option family.
    var recipeKind = item.Product?.ProductKind ?? "single";
    var sameName = products
      .Where(product => SameKindFamily(recipeKind, product.ProductKind)
                        && SameName(product.ProductName, recipeName))
      .ToList();
    // Name matches still go into the targets so the picker can offer them even when a connection
    // wins below.
    foreach (var product in sameName) Add(product, "name", ReasonName);
    /*
      Each of these owns an actual connection, not a name guess. When they point at different
      products the most recent sync wins.
    */
    if (source is not null && linked is not null && !SameId(source.ProductId, linked.ProductId))
    {
      // Ties go to linked: for example LinkedRevision 3 and CounterRevision 3 pick linked, while 2
      // against 5 picks source.
      var winner = Math.Max(0, item.LinkedRevision) >= Math.Max(0, item.CounterRevision) ? linked : source;
      return Apply(winner);
    }
    if (source is not null) return Apply(source);
    if (linked is not null) return Apply(linked);
    // The created product is used only when neither stored connection resolves in the catalog.
    if (created is not null) return Apply(created);
    // The single match is looked up in targets because a connection may already have listed it
    // under its own label.
    if (sameName.Count == 1) return Apply(targets.First(target => SameId(target.ProductId, sameName[0].ProductId)));
    // Several same-name products need a decision from the operator; the plan carries no mode and
    // no product id, and the needs-choice flag is set.
    if (sameName.Count > 1)
      return new MyRecipeImportPlan(string.Empty, string.Empty, "ambiguous",
        $"이름이 같은 상품이 {sameName.Count}개 있습니다. 어느 상품에 가져올지 고르세요.", targets, 0, true);
    // With nothing to match, the plan proposes a new product, and the targets list still holds any
    // products found above.
    return new MyRecipeImportPlan("create", string.Empty, "none", ReasonCreate, targets, 0, false);

    // A blank id is treated as no connection rather than searched for.
    ProductCatalogItemSnapshot CatalogProduct(string productId)
      => string.IsNullOrWhiteSpace(productId)
        ? null
        : products.FirstOrDefault(product => SameId(product.ProductId, productId));

    MyRecipeImportTarget Add(ProductCatalogItemSnapshot product, string matchKind, string reason)
    {
      if (product is null) return null;
      var existing = targets.FirstOrDefault(target => SameId(target.ProductId, product.ProductId));
      if (existing is not null) return existing;
      var target = TargetOf(product, item, matchKind, reason);
      targets.Add(target);
      return target;
    }

    MyRecipeImportPlan Apply(MyRecipeImportTarget target)
      => new("update", target.ProductId, target.MatchKind, target.Reason, targets, target.SyncedRevision, false);
  }

  /// <summary>
  /// Every product the publish picker may point at — the whole current store catalog, nothing
  /// pre-filtered. Name suggestions alone hide most of a small catalog from the operator.
  /// </summary>
  public static IReadOnlyList<ProductCatalogItemSnapshot> PickableProducts(ProductCatalogSnapshot catalog, MyRecipeStoreListItem item)
  {
    // 한글 가나다 순 정렬
    var korean = System.Globalization.CultureInfo.GetCultureInfo("ko-KR").CompareInfo;
    // Products without an id are dropped because a publish could not address them.
    return (catalog.Products ?? Array.Empty<ProductCatalogItemSnapshot>())
      .Where(product => !string.IsNullOrWhiteSpace(product.ProductId))
      .OrderBy(product => (product.ProductName ?? string.Empty).Trim(),
        Comparer<string>.Create((a, b) => korean.Compare(a, b, System.Globalization.CompareOptions.IgnoreCase)))
      .ToList();
  }

  /// <summary>Name-matched products the picker can preselect — never the whole catalog.</summary>
  public static IReadOnlyList<ProductCatalogItemSnapshot> SimilarProducts(ProductCatalogSnapshot catalog, MyRecipeStoreListItem item, int max = 3)
  {
    var needle = RecipeProductName(item);
    // An empty recipe name would be contained in every product name, so it returns nothing
    // instead.
    if (needle.Length == 0) return Array.Empty<ProductCatalogItemSnapshot>();
    var recipeKind = item.Product?.ProductKind ?? "single";
    return PickableProducts(catalog, item)
      .Where(product =>
      {
        var name = (product.ProductName ?? string.Empty).Trim();
        // The match runs both ways: "라떼" finds "바닐라 라떼", and "바닐라 라떼 아이스" finds "바닐라 라떼".
        return name.Length > 0
               && SameKindFamily(recipeKind, product.ProductKind)
               && (name.Contains(needle, StringComparison.OrdinalIgnoreCase)
                   || needle.Contains(name, StringComparison.OrdinalIgnoreCase));
      })
      .Take(Math.Max(0, max))
      .ToList();
  }

  /// <summary>
  /// The job used only to ask which parts would change — never sent to the store. <c>create</c>
  /// carries no target id, so a brand-new product previews as every field versus nothing instead of
  /// being diffed against an unrelated product.
  /// </summary>
  public static MyRecipeSyncJob PreviewJob(
    MyRecipeStoreListItem item,
    string mode,
    string targetProductId,
    bool replacePhoto,
    bool replaceDocument,
    bool sellImmediately)
    => new(
      0,
      string.Empty,
      mode,
      string.Equals(mode, "create", StringComparison.Ordinal) ? string.Empty : (targetProductId ?? string.Empty).Trim(),
      item.RecipeId,
      item.Revision,
      item.Product,
      string.Empty,
      item.HasPhoto && replacePhoto,
      item.UpdatedAtUtc,
      item.Title,
      item.HasRecipeDocument && replaceDocument,
      !string.Equals(mode, "create", StringComparison.Ordinal) || sellImmediately);

  /// <summary>
  /// Rows that mean a product still differs after apply. Photo and cooking steps are deliberately
  /// excluded: how to make a dish should not trigger "review its price again" on every tweak.
  /// </summary>
  public static int ProductFieldChangeCount(IReadOnlyList<MyRecipeSyncChange> rows)
    => (rows ?? Array.Empty<MyRecipeSyncChange>()).Count(row => row.Kind is "change" or "remove"
                                                                 && row.Label != PhotoRowLabel
                                                                 && row.Label != DocumentRowLabel);

  /// <summary>
  /// Decides a recipe's publish state on the list. The chip, the click action, and the bulk
  /// selection must all read this so they never disagree.
  /// </summary>
  public static string Classify(
    string mode,
    bool needsChoice,
    bool previewFailed,
    IReadOnlyList<MyRecipeSyncChange> rows,
    int syncedRevision,
    int revision)
  {
    // A plan that needs a choice or has an unknown mode is never classified further, so it cannot
    // be bulk-selected by mistake.
    if (needsChoice || !MyRecipeSyncModes.IsKnown(mode)) return "choice";
    // A failed preview has no trustworthy rows, so it is reported before any comparison.
    if (previewFailed) return "problem";
    if (string.Equals(mode, "create", StringComparison.Ordinal)) return "create";
    var productChanges = ProductFieldChangeCount(rows);
    // Already synced with no product-field difference is current; being synced while rows still
    // differ means the store edited the product.
    if (syncedRevision >= revision && productChanges == 0) return "latest";
    if (syncedRevision >= revision) return "store-changed";
    return "sync";
  }

  /// <summary>
  /// Whether new media applies unless the operator opts out. Products already current keep their
  /// media by default.
  /// </summary>
  public static bool DefaultReplaceMedia(string mode, int syncedRevision, int revision)
    => string.Equals(mode, "create", StringComparison.Ordinal) || syncedRevision < revision;

  /// <summary>
  /// "Make the product now" is on by default only for a recipe that did not come from a board.
  /// </summary>
  public static bool DefaultSellImmediately(MyRecipeStoreListItem item)
    => string.IsNullOrWhiteSpace(item.OriginBoardName);

  /// <summary>Only states the toolbar's one-click bulk selection is allowed to tick.</summary>
  public static bool IsBulkSelectable(string status)
    => status is "sync" or "create";

  /// <summary>
  /// Most urgent first, so the operator reaches the real problems without scanning past "latest".
  /// </summary>
  public static int SortRank(string status) => status switch
  {
    "problem" or "choice" => 0,
    "sync" => 1,
    "create" => 2,
    "store-changed" => 3,
    _ => 4,
  };

  /// <summary>
  /// The products more than one selected recipe asks to UPDATE, so the caller can surface that one
  /// recipe would overwrite another. Only explicit updates are real overwrites: a create has its own id.
  /// </summary>
  public static IReadOnlyDictionary<string, IReadOnlyList<long>> SharedTargets(
    IEnumerable<(long RecipeId, string Decision, string TargetProductId)> choices)
    => choices
      .Where(choice => string.Equals(choice.Decision, "update", StringComparison.Ordinal)
                       && !string.IsNullOrWhiteSpace(choice.TargetProductId))
      .GroupBy(choice => choice.TargetProductId.Trim(), StringComparer.OrdinalIgnoreCase)
      .Where(group => group.Select(choice => choice.RecipeId).Distinct().Count() > 1)
      .ToDictionary(
        group => group.Key,
        group => (IReadOnlyList<long>)group.Select(choice => choice.RecipeId).Distinct().ToList(),
        StringComparer.OrdinalIgnoreCase);
}
