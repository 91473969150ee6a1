/*
 * Reduces seat state strings to three canonical values, ignoring case and surrounding whitespace;
 * null, blank or unknown input becomes Empty, so Normalize returns nothing else.
 */
namespace ElbeDex;

/// <summary>팀룸 좌석 표시 상태.</summary>
public static class TeamRoomSeatStates
{
    public const string Using = "using";
    public const string Empty = "empty";
    public const string LoginWait = "login_wait";

    /// <summary>레거시·별칭을 정본 3상태로 변환한다.</summary>
    public static string Normalize(string? state)
    {
        return (state ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Using or "in_use" => Using,
            LoginWait or "login-wait" or "unlocked" => LoginWait,
            _ => Empty,
        };
    }
}
