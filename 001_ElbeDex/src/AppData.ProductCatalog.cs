/*
 * Immutable records carry product catalog settings: menu layouts for regular and unmanned sale,
 * unmanned schedules, unmanned payment options and slide entries, with defaults for omitted
 * values.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record ProductCatalogLayoutSettingsSnapshot(
    IReadOnlyList<ProductMenuLayoutSnapshot>? ProductMenuLayouts = null,
    int ProductMenuColumnCount = 4,
    string ProductOrderLayout = "nplay",
    IReadOnlyList<ProductMenuLayoutSnapshot>? UnmannedProductMenuLayouts = null,
    int UnmannedProductMenuColumnCount = 4,
    string? ProductMenuSortMode = null);

/// <summary>
/// Defaults give an enabled schedule spanning 00:00 to 23:59 with Days left null; times are plain
/// strings and are not parsed here.
/// </summary>
public sealed record ProductUnmannedScheduleSnapshot(
    string ScheduleId,
    string Name,
    bool IsEnabled = true,
    string StartTime = "00:00",
    string EndTime = "23:59",
    IReadOnlyList<string>? Days = null,
    string DisplayColor = "#4F6BED");

/// <summary>
/// Every payment option defaults to true and is set separately for client and kiosk.
/// </summary>
public sealed record ProductUnmannedPaymentSettingsSnapshot(
    bool ClientAllowBankTransfer = true,
    bool ClientAllowTimePayment = true,
    bool KioskAllowBankTransfer = true,
    bool KioskAllowCash = true,
    bool KioskAllowCard = true,
    bool KioskAllowTimePayment = true);

public sealed record ProductSlideProductSnapshot(
    string ProductId,
    string Eyebrow = "",
    string Title = "",
    string Description = "",
    IReadOnlyList<ProductThemeImageSnapshot>? SlideImages = null);
