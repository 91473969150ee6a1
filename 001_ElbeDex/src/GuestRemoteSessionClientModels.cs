namespace ElbeDex;

/// <summary>
/// 観覧客側App起動時に、CounterServerで一時セッションを作るための送信データです。
/// CounterServer URL、保存文字列、token は画面やログに出さない前提で扱います。
/// </summary>
public sealed record GuestRemoteSessionCreateRequest(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string PcNumber,
    string MemberId,
    string MemberName,
    string PhoneNumber,
    string ExpiresAtUtc,
    bool HidModeAllowed = true);

/// <summary>
/// 観覧客側Appが表示する、一時セッション作成結果です。
/// SessionIdは誰でも特定できないランダム値だけを想定し、
/// 固定PCキー、PC番号、低容量パスワードとしては扱いません。
/// </summary>
public sealed record GuestRemoteSessionCreateResult(
    bool Success,
    string Status,
    string Message,
    string SessionId,
    string WebUrl,
    string DownloadUrl,
    string ExpiresAtUtc = "");

/// <summary>
/// 観覧客側Appから配布用RustDesk導入物をアップロードする結果です。
/// </summary>
public sealed record GuestRemoteLauncherUploadResult(
    bool Success,
    string Message,
    string FileName,
    long PackageSizeBytes,
    string Sha256,
    string UpdatedAtUtc);

/// <summary>
/// 観覧客側AppのHTTPS linkから低容量パスワードを送るための入力です。
/// passwordは画面表示や検索対象に戻さず、送信直後に消してください。
/// </summary>
public sealed record GuestRemoteLaunchRequest(
    string Password,
    string InputMode = "default",
    string SessionToken = "");

/// <summary>
/// 観覧客側AppのHTTPS link受付結果です。
/// </summary>
public sealed record GuestRemoteLaunchResult(
    bool Success,
    string Status,
    string Message,
    string LaunchUrl,
    string Ticket,
    string ExpiresAtUtc);
