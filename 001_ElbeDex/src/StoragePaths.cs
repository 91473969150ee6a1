/*
 * Builds every local file and directory path from one root under the current user's local
 * application data folder, joined only with fixed segments. Each property recomputes its path on
 * every read, and nothing here creates directories or files. A single process-wide flag, set by
 * UseCounterConnectionProfiles, switches the two connection profile properties to counter-specific
 * file names. The flag should be set before those paths are read, because earlier reads return the
 * shared names.
 */
namespace ElbeDex;

public static class StoragePaths
{
    /// <summary>
    /// Folder name under LocalApplicationData; changing it moves all stored data, including the
    /// database and the security files.
    /// </summary>
    private const string AppFolderName = "PcCafePlatform";
    /// <summary>
    /// Marked volatile so that other threads reading the profile paths see the flag once it is set;
    /// it only ever goes from false to true.
    /// </summary>
    private static volatile bool _useCounterConnectionProfiles;

    /// <summary>
    /// Recomputed on every access by combining the special folder with the app folder name.
    /// </summary>
    public static string BaseDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppFolderName);

    /// <summary>
    /// The database file sits directly in the root rather than in a subfolder.
    /// </summary>
    public static string DatabasePath => Path.Combine(BaseDirectory, "elbedex.db");
    public static string SecurityDirectory => Path.Combine(BaseDirectory, "security");
    public static string LogsDirectory => Path.Combine(BaseDirectory, "logs");
    public static string PendingSessionStoresDirectory => Path.Combine(BaseDirectory, "pending-sessions");
    public static string CounterAnnouncementAudioDirectory => Path.Combine(BaseDirectory, "counter-announcements");
    public static string AppUpdatesDirectory => Path.Combine(BaseDirectory, "app-updates");
    public static string AppUpdateDownloadsDirectory => Path.Combine(BaseDirectory, "app-update-downloads");
    public static string AppUpdateStagingDirectory => Path.Combine(BaseDirectory, "app-update-staging");
    public static string ProductImagesDirectory => Path.Combine(BaseDirectory, "product-images");
    public static string ProductImageThumbnailsDirectory => Path.Combine(BaseDirectory, "product-image-thumbnails");
    public static string ProductRecipeImagesDirectory => Path.Combine(BaseDirectory, "product-recipe-images");
    public static string ClientLoginImagesDirectory => Path.Combine(BaseDirectory, "client-login-images");
    public static string ClientLoginImageCacheDirectory => Path.Combine(BaseDirectory, "client-login-image-cache");
    public static string CctvClipsDirectory => Path.Combine(BaseDirectory, "cctv-clips");
    /// <summary>
    /// The catalog lives inside the clips folder, so anything that clears that directory removes
    /// the catalog too.
    /// </summary>
    public static string CctvClipCatalogPath => Path.Combine(CctvClipsDirectory, "cctv-clips.json");
    public static string CctvClipCacheDirectory => Path.Combine(BaseDirectory, "cctv-clip-cache");
    /// <summary>
    /// CCTV 연동이 동기화하는 실제 이벤트 JSON과 중앙 URL 로컬 캐시 경로다.
    /// 값은 고정 사용자 폴더와 상수로만 조합하며 네트워크 값을 경로에 직접 넣지 않는다.
    /// </summary>
    public static string CctvEventsDirectory => Path.Combine(BaseDirectory, "cctv-events");
    /// <summary>
    /// events.json shares the events directory with the integration status file defined below.
    /// </summary>
    public static string CctvEventCatalogPath => Path.Combine(CctvEventsDirectory, "events.json");
    /// <summary>
    /// 단일 연동 Worker의 최근 동기화 상태. 민감값이나 중앙 URL은 저장하지 않는다.
    /// </summary>
    public static string CctvIntegrationStatusPath => Path.Combine(CctvEventsDirectory, "integration-status.json");
    public static string CctvCaptureStagingDirectory => Path.Combine(BaseDirectory, "cctv-capture-staging");
    public static string CctvEventCacheDirectory => Path.Combine(BaseDirectory, "cctv-event-cache");
    /// <summary>
    /// CCTV 연동 런타임 전용 디렉터리다.
    /// </summary>
    public static string CctvIntegrationRuntimeDirectory => Path.Combine(BaseDirectory, "components", "cctv-integration");
    /// <summary>
    /// 선택 구성요소 전용 디렉터리다.
    /// </summary>
    public static string ComponentsDirectory => Path.Combine(BaseDirectory, "components");
    /// <summary>
    /// Parent of the central server state file and of every CentralServer*Directory below;
    /// similarly named cache folders sit directly under the root instead.
    /// </summary>
    public static string CentralServerDirectory => Path.Combine(BaseDirectory, "central-server");
    /// <summary>
    /// Holds IoT server data such as rf-remote-state.json, separate from the runtime folder under
    /// components.
    /// </summary>
    public static string IotServerDirectory => Path.Combine(BaseDirectory, "iot-server-core");
    /// <summary>
    /// Nested under components, the same folder that ComponentsDirectory returns.
    /// </summary>
    public static string IotServerRuntimeDirectory => Path.Combine(BaseDirectory, "components", "iot-server-core");
    public static string RfRemoteStatePath => Path.Combine(IotServerDirectory, "rf-remote-state.json");
    public static string CentralServerImagesDirectory => Path.Combine(CentralServerDirectory, "product-images");
    public static string CentralServerMemberBusinessDocumentsDirectory =>
        Path.Combine(CentralServerDirectory, "member-business-documents");
    public static string CentralServerCommunityAttachmentsDirectory =>
        Path.Combine(CentralServerDirectory, "community-attachments");
    public static string CentralServerPaidGameCompanyIconsDirectory =>
        Path.Combine(CentralServerDirectory, "paid-game-company-icons");
    public static string PaidGameCompanyIconCacheDirectory =>
        Path.Combine(BaseDirectory, "paid-game-company-icon-cache");
    public static string CentralServerPaidGameThumbnailsDirectory =>
        Path.Combine(CentralServerDirectory, "paid-game-thumbnails");
    public static string CentralServerTtsAudioDirectory =>
        Path.Combine(CentralServerDirectory, "tts-audio");
    public static string CentralServerVoiceboxDataDirectory =>
        Path.Combine(CentralServerDirectory, "voicebox-data");
    /// <summary>
    /// The root-level replay folder, distinct from the copy kept under the central server
    /// directory.
    /// </summary>
    public static string RiotLeagueReplaysDirectory =>
        Path.Combine(BaseDirectory, "riot-league-replays");
    public static string CentralServerRiotLeagueReplaysDirectory =>
        Path.Combine(CentralServerDirectory, "riot-league-replays");
    public static string PaidGameThumbnailCacheDirectory => Path.Combine(BaseDirectory, "paid-game-thumbnail-cache");
    public static string CentralServerStatePath => Path.Combine(CentralServerDirectory, "central-state.json");
    /// <summary>
    /// Resolves to the same folder as SecurityDirectory, but through a literal "security" segment,
    /// so renaming that folder means changing both places.
    /// </summary>
    public static string EncryptionKeyPath => Path.Combine(BaseDirectory, "security", "key.dat");
    public static string LocalServerCertificatePath => Path.Combine(SecurityDirectory, "local-api-cert.pfx");
    /// <summary>
    /// Reads the flag on each access, so the result changes once UseCounterConnectionProfiles has
    /// been called.
    /// </summary>
    public static string LocalServerConnectionProfilePath => Path.Combine(SecurityDirectory, _useCounterConnectionProfiles
        ? "counter-local-api-profile.json" : "local-api-profile.json");

    /// <summary>
    /// 중앙 서버 접속 정보 파일 경로다. 카운터 전용 모드에서는 카운터 전용 파일을 쓴다.
    /// </summary>
    public static string CentralServerConnectionProfilePath => Path.Combine(SecurityDirectory, _useCounterConnectionProfiles
        ? "counter-central-server-profile.json" : "central-server-profile.json");

    /// <summary>
    /// These security-folder files keep fixed names regardless of the counter flag; only the two
    /// profile paths switch.
    /// </summary>
    public static string CentralServerApiTokenPath => Path.Combine(SecurityDirectory, "central-api-token.txt");
    public static string CentralServerAdminCredentialsPath => Path.Combine(SecurityDirectory, "central-admin-credentials.json");
    public static string CentralServerAdminAccountsPath => Path.Combine(SecurityDirectory, "central-admin-accounts.json");
    public static string CentralServerNasPasswordPath => Path.Combine(SecurityDirectory, "central-nas-password.txt");
    /// <summary>
    /// 암호화된 중앙서버 NAS 비밀번호 파일이다.
    /// </summary>
    public static string CentralServerNasProtectedPasswordPath => Path.Combine(SecurityDirectory, "central-nas-password.dat");
    /// <summary>
    /// 중앙서버 NAS/PostgreSQL 백업 정책(1줄 JSON).
    /// </summary>
    public static string CentralServerNasSettingsPath => Path.Combine(SecurityDirectory, "central-nas-settings.json");
    /// <summary>
    /// Uses the .dat extension, like the key file and the protected NAS password file.
    /// </summary>
    public static string PostgreSqlProfilePath => Path.Combine(SecurityDirectory, "postgres-profile.dat");
    public static string OpenAiApiKeyPath => Path.Combine(SecurityDirectory, "openai-api-key.txt");

    /// <summary>
    /// 카운터 GUI와 서비스가 같은 설치에서 실행될 때 중앙서버 접속 파일을 카운터 전용 경로로 분리한다.
    /// </summary>
    public static void UseCounterConnectionProfiles() => _useCounterConnectionProfiles = true;
}
