/*
 * Immutable records that carry a store's Naver Pay credentials, a display form of its payment
 * settings, an incoming settings change, and an uploaded member business document's metadata.
 */
using Npgsql;

namespace ElbeDex;

public sealed record CentralStorePaymentCredentialsSnapshot(
    string StoreId,
    bool NaverPayEnabled,
    string NaverPartnerId,
    string NaverClientId,
    string NaverClientSecret,
    string NaverChainId,
    string UpdatedAtUtc = ""
);

/// <summary>
/// Holds only a configured flag and a preview in place of the raw client secret.
/// </summary>
public sealed record CentralStorePaymentSettingsViewSnapshot(
    string StoreId,
    string StoreName,
    string PaymentUrl,
    string PublicBaseUrl,
    bool NaverPayEnabled,
    string NaverPartnerId,
    string NaverClientId,
    bool NaverClientSecretConfigured,
    string NaverClientSecretPreview,
    string NaverChainId,
    string UpdatedAtUtc
);

/// <summary>
/// The target store is not part of the request itself.
/// </summary>
public sealed record CentralStorePaymentSettingsUpdateRequest(
    bool NaverPayEnabled,
    string NaverPartnerId,
    string NaverClientId,
    string NaverClientSecret,
    string NaverChainId
);

/// <summary>
/// The review fields are optional parameters, so a snapshot can be built from upload data alone.
/// </summary>
public sealed record CentralMemberBusinessDocumentSnapshot(
    string StoredFileName,
    string OriginalFileName,
    string ContentType,
    long SizeBytes,
    string Sha256,
    string UploadedAtUtc,
    string ReviewStatus = "",
    string ReviewNote = "",
    string ReviewUpdatedAtUtc = ""
);
