namespace ElbeDex
{
    /// <summary>Immutable client-facing kiosk board projection.</summary>
    public sealed record KioskBoardSnapshot(
        IReadOnlyList<KioskBoardCategorySnapshot>? Categories = null,
        IReadOnlyList<KioskBoardPostSnapshot>? Posts = null,
        IReadOnlyList<KioskEquipmentRentalSnapshot>? EquipmentRentals = null)
    {
        /// <summary>
        /// Null means the setting was not supplied, distinct from explicitly disabled.
        /// </summary>
        public bool? EquipmentRentalEnabled { get; init; }
    }

    /// <summary>키오스크 공용 장비 대여 사용 여부 저장.</summary>
    public sealed record KioskEquipmentRentalEnabledUpdateRequest(
        bool IsEnabled);

    /// <summary>Immutable client-facing kiosk board category projection.</summary>
    public sealed record KioskBoardCategorySnapshot(
        string CategoryId,
        string Name,
        int SortOrder,
        string AccentColor,
        bool IsVisible);
}
