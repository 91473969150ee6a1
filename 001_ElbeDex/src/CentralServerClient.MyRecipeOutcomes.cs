/*
 * Declares the result records for a recipe import job and a thumbnail fetch, and turns failed
 * recipe-list requests into an error kind and a Korean user message. A caller classifies an HTTP
 * status with FromStatus or a thrown exception with FromException. It then passes that kind, the
 * numeric status and any server error text to Message. Only the Unauthorized and Server messages
 * carry the server's detail, which is appended in parentheses.
 */
using System.Net;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class CentralServerClient
{
    /// <summary>
    /// Error carries the failure text for this job. Conflict, Revision, RecipeVanished and Permanent
    /// default to empty, zero and false, so a plain failure only needs Job and Error.
    /// </summary>
    public sealed record MyRecipeImportOutcome(
        MyRecipeSyncJob Job,
        string Error,
        string Conflict = "",
        int Revision = 0,
        bool RecipeVanished = false,
        bool Permanent = false);
    /// <summary>
    /// Private shape holding the conflict text, error, revision and permanence; Permanent defaults
    /// to false when not supplied.
    /// </summary>
    private sealed record MyRecipeImportConflictPayload(string Conflict, string Error, int Revision, bool Permanent = false);

    public sealed record MyRecipeThumbnailOutcome(
        byte[] Bytes,
        MyRecipeThumbnailStatus Status,
        TimeSpan RetryAfter = default);
}

public static class MyRecipeListErrors
{
    /// <summary>
    /// Both 401 and 403 map to Unauthorized, 404 to NotSupported and 429 to RateLimited. Any other
    /// 2xx status, e.g. 204, gives None, while any other status, e.g. 400 or 500, gives Server.
    /// </summary>
    public static MyRecipeListErrorKinds FromStatus(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => MyRecipeListErrorKinds.Unauthorized,
        HttpStatusCode.NotFound => MyRecipeListErrorKinds.NotSupported,
        HttpStatusCode.TooManyRequests => MyRecipeListErrorKinds.RateLimited,
        _ => (int)status is >= 200 and < 300
            ? MyRecipeListErrorKinds.None
            : MyRecipeListErrorKinds.Server,
    };

    /// <summary>
    /// JsonException and NotSupportedException count as Invalid, and every other exception is
    /// classed as Network.
    /// </summary>
    public static MyRecipeListErrorKinds FromException(Exception error) => error switch
    {
        JsonException or NotSupportedException => MyRecipeListErrorKinds.Invalid,
        _ => MyRecipeListErrorKinds.Network,
    };

    /// <summary>
    /// Server text names the status code only when it is positive, so passing 0 drops the number.
    /// Network and any unlisted kind get the connection message.
    /// </summary>
    public static string Message(
        MyRecipeListErrorKinds kind,
        int statusCode,
        string? serverError) => kind switch
    {
        MyRecipeListErrorKinds.None => string.Empty,
        MyRecipeListErrorKinds.Unauthorized =>
            Append("이 매장의 내 레시피를 불러올 권한이 없습니다. 카운터를 매장 계정으로 다시 로그인해 주세요.", serverError),
        MyRecipeListErrorKinds.NotSupported =>
            "중앙서버가 아직 내 레시피 가져오기를 지원하지 않습니다. 중앙서버 업데이트 후 다시 시도해 주세요.",
        MyRecipeListErrorKinds.RateLimited =>
            "잠깐 사이 너무 자주 불러왔습니다. 잠시 뒤 다시 시도해 주세요.",
        MyRecipeListErrorKinds.Invalid =>
            "중앙서버에서 목록을 받지 못했습니다(응답을 읽지 못함).",
        MyRecipeListErrorKinds.Server =>
            Append(statusCode > 0
                ? $"중앙서버에서 목록을 받지 못했습니다. ({statusCode})"
                : "중앙서버에서 목록을 받지 못했습니다.", serverError),
        _ => "중앙서버에 연결하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.",
    };

    /// <summary>
    /// Null or blank detail leaves the text unchanged; otherwise, e.g., "x" with " busy " yields "x
    /// (busy)".
    /// </summary>
    private static string Append(string friendly, string? serverError)
    {
        var detail = (serverError ?? string.Empty).Trim();
        return detail.Length == 0 ? friendly : friendly + " (" + detail + ")";
    }
}
