/*
 * Fixes update outcome and signature enums, cash vault kind strings, and status strings for CCTV
 * clips, identity verification and staff uploads. It also sets size and count limits for banners,
 * community recipes and customer rewards, plus a push delivery reason enum, game mission strings
 * and a remote launch enum. Enums with explicit numbers keep those numbers when members are
 * reordered. The others take 0, 1, 2 in declaration order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

public enum AppUpdateAttemptOutcome
{
    /// <summary>
    /// Started is 0 and so also the default of an unassigned outcome.
    /// </summary>
    Started = 0,
    UpToDate = 1,
    VersionChanged = 2,
    Unavailable = 3,
    Busy = 4,
    Deferred = 5,
    Skipped = 6,
    Failed = 7
}

public enum AppUpdateSignaturePolicy
{
    /// <summary>
    /// Warn is 0 by position, so a default policy is Warn, not Enforce.
    /// </summary>
    Warn,
    Enforce
}

public enum AppUpdateSignatureStatus
{
    /// <summary>
    /// Missing is 0 and Valid is the last member, 4, so a default status reads Missing.
    /// </summary>
    Missing,
    Malformed,
    UnknownKey,
    Invalid,
    Valid
}

public static class CashVaultSourceKinds
{
    public const string CustomerPcProductOrder = "customer-pc-product-order";
    public const string CounterProductSale = "counter-product-sale";
    public const string PaidPrinterSale = "paid-printer-sale";
    public const string CounterMemberTimeSale = "counter-member-time-sale";
    public const string CounterGuestTimeSale = "counter-guest-time-sale";
    public const string ProductPaymentCancel = "product-payment-cancel";

    /// <summary>
    /// The blank line splits the sale and cancel sources from the refund, excess cash, withdraw and
    /// manual ones; manual also appears in CashVaultOriginChannels.
    /// </summary>
    public const string BankTransferRefund = "bank-transfer-refund";
    public const string BankTransferExcessCash = "bank-transfer-excess-cash";
    public const string MileageWithdraw = "mileage-withdraw";
    public const string Manual = "manual";
}

public static class CashVaultOriginChannels
{
    public const string Unknown = "unknown";
    public const string Counter = "counter";
    public const string CustomerPc = "customer-pc";
    public const string Kiosk = "kiosk";
    public const string Manual = "manual";
}

public static class CashVaultEntryKinds
{
    public const string CashIn = "cash-in";
    public const string CashOut = "cash-out";
}

public static class CashVaultShiftSnapshotKinds
{
    public const string Shift = "shift";
    public const string Intermediate = "intermediate";
    public const string Reset = "reset";
}

public static class CashVaultDrawerKinds
{
    public const string CounterDrawer = "counter-drawer";
    public const string KioskCashbox = "kiosk-cashbox";
}

public static class CctvClipStatuses
{
    public const string Ready = "ready";
    public const string Failed = "failed";
    public const string Missing = "missing";
    public const string Pending = "pending";
}

public static class CentralIdentityVerificationStatuses
{
    public const string Pending = "pending";
    public const string Verified = "verified";
    public const string Failed = "failed";
    public const string Expired = "expired";
}

public static class CentralIdentityVerificationAgeStatuses
{
    public const string Adult = "adult";
    public const string Youth = "youth";
}

public static class CentralPartnerBanner
{
    /// <summary>
    /// 240 by 72 is a 10:3 ratio.
    /// </summary>
    public const int Width = 240;
    public const int Height = 72;
}

public static class CentralStaffUploadRequestStatuses
{
    public const string Pending = "pending";
    public const string Submitted = "submitted";
}

public static class CentralStaffUploadDocumentKinds
{
    public const string Contract = "contract";
    /// <summary>
    /// The value is health, shorter than the member name.
    /// </summary>
    public const string HealthCertificate = "health";
}

public static class CommunityRecipeLimits
{
    public const int CurrentVersion = 1;
    public const int MaxProductNameLength = 120;
    public const int MaxCategoryLength = 80;
    public const int MaxDescriptionLength = 1000;
    /// <summary>
    /// All caps fit in int: even MaxOptionQuantity times MaxOptionPrice, 99 × 1,000,000, is
    /// 99,000,000, far below int.MaxValue 2,147,483,647.
    /// </summary>
    public const int MaxPrice = 10_000_000;
    public const int MaxFeatureTags = 10;
    public const int MaxFeatureTagLength = 40;
    /// <summary>
    /// 20 groups × 10 options is 200 options.
    /// </summary>
    public const int MaxOptionGroups = 20;
    public const int MaxGroupNameLength = 40;
    public const int MaxOptionsPerGroup = 10;
    public const int MaxOptionNameLength = 120;
    public const int MaxOptionPrice = 1_000_000;
    public const int MaxOptionQuantity = 99;
    public const int MaxSetComponents = 100;
    public const int MaxComponentNameLength = 120;
    public const int MaxComponentQuantity = 999;
    public const int MaxCookMinutes = 600;
    public const int MaxServingsLength = 20;
    /// <summary>
    /// 40 ingredients at the 1,000,000 cost cap total 40,000,000, still within int.
    /// </summary>
    public const int MaxIngredients = 40;
    public const int MaxIngredientNameLength = 40;
    public const int MaxIngredientAmountLength = 30;
    public const int MaxIngredientCost = 1_000_000;
    public const int MaxDistributorNameLength = 120;
    public const int MaxPurchaseUrlLength = 500;
}

public enum CustomerPushDeliveryReason
{
    /// <summary>
    /// Values are explicit from 0 to 13, and None is 0 and the default.
    /// </summary>
    None = 0,
    ProviderAccepted = 1,
    OAuthUnavailable = 2,
    CredentialsUnavailable = 3,
    ProofUnavailable = 4,
    ConsentOrBindingChanged = 5,
    SourceChanged = 6,
    Expired = 7,
    ProviderRejected = 8,
    ProviderUncertain = 9,
    ProviderUnavailable = 10,
    RateLimited = 11,
    NightDeferred = 12,
    InvalidPayload = 13
}

public static class CustomerRewardLimits
{
    public const int PageSize = 100;
    /// <summary>
    /// 1024 × 1024 is 1,048,576 bytes, so a full page of 100 averages at most about 10,485 bytes
    /// per item.
    /// </summary>
    public const int MaxResponseBytes = 1024 * 1024;
    /// <summary>
    /// 16 × 1024 is 16,384 bytes.
    /// </summary>
    public const int MaxRequestBytes = 16 * 1024;
    public const int MaxCursorLength = 1024;
    public const int MaxGrades = 200;
}

public static class GameMissionScopes
{
    public const string Event = "event";
    public const string Day = "day";
    public const string Week = "week";
}

public static class GameMissionStructures
{
    public const string Ladder = "ladder";
    public const string Rank = "rank";
}

public enum GuestRemoteLaunchKind
{
    /// <summary>
    /// Guest is 0 and the default.
    /// </summary>
    Guest,
    MonitorVnc,
    Crm
}
