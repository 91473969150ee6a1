/*
 * Immutable records describe SMS settings: a stored snapshot holding the raw API key, an update
 * request with the same fields, and a view snapshot that carries only key status and a preview.
 * Send limits and verification limits are optional nested records.
 */
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// With default construction, up to 1000 receivers are allowed per request and the three store
/// window limits are zero.
/// </summary>
public sealed record CentralSmsSendLimits(
    int MaxReceiversPerRequest = 1000,
    int StorePerMinute = 0,
    int StorePerHour = 0,
    int StorePerDay = 0
);

/// <summary>
/// Every parameter has a default, so a parameterless construction yields a disabled snapshot with
/// empty strings and the central default credit costs.
/// </summary>
public sealed record CentralSmsSettingsSnapshot(
    bool IsEnabled = false,
    string UserId = "",
    string ApiKey = "",
    string Sender = "",
    int SmsCreditCost = CentralServerDefaults.DefaultSmsCreditCost,
    int LmsCreditCost = CentralServerDefaults.DefaultLmsCreditCost,
    int MmsCreditCost = CentralServerDefaults.DefaultMmsCreditCost,
    CentralSmsSendLimits? SendLimits = null,
    CentralMobileVerificationLimits? VerificationLimits = null
);

/// <summary>
/// All fields except the two limit records must be supplied, including the full ApiKey.
/// </summary>
public sealed record CentralSmsSettingsUpdateRequest(
    bool IsEnabled,
    string UserId,
    string ApiKey,
    string Sender,
    int SmsCreditCost,
    int LmsCreditCost,
    int MmsCreditCost,
    CentralSmsSendLimits? SendLimits = null,
    CentralMobileVerificationLimits? VerificationLimits = null
);

/// <summary>
/// ApiKey itself is absent here; ApiKeyConfigured and ApiKeyPreview take its place.
/// </summary>
public sealed record CentralSmsSettingsViewSnapshot(
    bool IsEnabled,
    string UserId,
    bool ApiKeyConfigured,
    string ApiKeyPreview,
    string Sender,
    int SmsCreditCost,
    int LmsCreditCost,
    int MmsCreditCost,
    CentralSmsSendLimits? SendLimits = null,
    CentralMobileVerificationLimits? VerificationLimits = null
);
