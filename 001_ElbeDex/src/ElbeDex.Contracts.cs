namespace ElbeDex;


/// <summary>
/// Краткий снимок рекламного/новостного баннера для витрины сайта
/// и страницы навигации лаунчера.
///
/// Смысл полей:
///  - <see cref="BannerId"/> — первичный ключ баннера.
///  - <see cref="Slot"/> — куда вставляется баннер.
///  - <see cref="Badge"/> — короткий тег.
///  - <see cref="Title"/> / <see cref="Description"/> — заголовок и короткое
///    описание карточки.
///  - <see cref="Href"/> — основная ссылка; <see cref="Cta"/> /
///    <see cref="Cta2"/> — подписи основной и второй кнопки. <see cref="Href2"/> —
///    ссылка второй кнопки. <see cref="ImageUrl"/> — обложка/превью.
///  - <see cref="SortOrder"/> — порядок сортировки в сетке.
///  - <see cref="IsActive"/> — флаг видимости.
///  - <see cref="OpenInNewTab"/> — открывать ссылку в новой вкладке.
///  - <see cref="StartsAtUtc"/> / <see cref="EndsAtUtc"/> — окно действия (UTC).
/// </summary>
public sealed record CentralBannerSnapshot(
    string BannerId,
    string Slot,
    string Badge,
    string Title,
    string Description,
    string Href,
    string Cta = "",
    int SortOrder = 0,
    bool IsActive = true,
    bool OpenInNewTab = false,
    string StartsAtUtc = "",
    string EndsAtUtc = "",
    string ImageUrl = "",
    string Cta2 = "",
    string Href2 = "");

/// <summary>
/// Контракт тела запроса на создание или обновление рекламного баннера.
/// </summary>
public sealed record CentralBannerUpsertRequest(
    string BannerId,
    string Slot,
    string Badge,
    string Title,
    string Description,
    string Href,
    string Cta = "",
    int SortOrder = 0,
    bool IsActive = true,
    bool OpenInNewTab = false,
    string StartsAtUtc = "",
    string EndsAtUtc = "",
    string? ImageUrl = null,
    string? Cta2 = null,
    string? Href2 = null);
