/*
 * Parses, validates, redacts and restores the staff settings JSON, whose root holds a
 * "staffMembers" array of objects keyed by a trimmed "staffName" that must be unique ignoring
 * case. Parse is the shared gate: RedactPasswords and ValidatePassword both go through it, and it
 * writes normalized names back into the tree before anything reads them. Passwords leave the
 * document as a sentinel through RedactPasswords. On save, RestoreRedactedPasswords maps each
 * sentinel back to a stored value by name, by original name or by row position, and rejects the
 * save when nothing matches. RemovedStaffNames and EnsureNoWorkingStaffRemoved compare a candidate
 * with the current copy, so a staff member with an open shift cannot be removed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ElbeDex;

/// <summary>
/// DB 서버가 단독으로 관리하는 근무자 설정과 비밀번호 묶음의 클라이언트 보호 규칙이다.
/// </summary>
public sealed record StaffPasswordValidationRequest(string StaffName, string Password, bool RequireOwner = false);
/// <summary>
/// Message is empty when IsValid is true; otherwise it holds the user-facing reason for the
/// failure.
/// </summary>
public sealed record StaffPasswordValidationResult(bool IsValid, string Message);

/// <summary>
/// 근무자 삭제 충돌을 상위 계층이 특정 HTTP 상태나 메시지 문자열에 의존하지 않고 판별하는 타입이다.
/// </summary>
public sealed class StaffSettingsConflictException() : InvalidOperationException("다른 카운터에서 근무자 정보가 변경되었습니다. 최신 정보를 다시 불러온 후 수정해 주세요.");

/// <summary>
/// Thrown by EnsureNoWorkingStaffRemoved; a rename also triggers it, because the old name no longer
/// appears in the candidate.
/// </summary>
public sealed class StaffWorkingDeletionException() : InvalidOperationException("출근 중인 근무자는 삭제하거나 이름을 변경할 수 없습니다. 먼저 퇴근 처리해 주세요.");

public static class StaffSettingsProtocol
{
    /// <summary>
    /// Limit on the UTF-8 byte count of the whole JSON text, checked in Parse before parsing
    /// starts: 32 * 1024 * 1024 = 33,554,432 bytes.
    /// </summary>
    public const int MaxDocumentBytes = 32 * 1024 * 1024;
    /// <summary>
    /// RedactPasswords writes this in place of every non-empty password; IsRedactedPassword also
    /// accepts a second marker, compared ignoring case.
    /// </summary>
    public const string RedactedPasswordSentinel = "********";

    /// <summary>
    /// Returns names present in current but absent from candidate, both trimmed and compared
    /// ignoring case. Renaming "Kim" to "Lee" reports "Kim", while changing only the case reports
    /// nothing. Every object entry is expected to carry a string staffName; non-object entries are
    /// skipped by OfType.
    /// </summary>
    public static IReadOnlySet<string> RemovedStaffNames(JsonObject candidate, JsonObject current)
    {
        var remaining = ((JsonArray)candidate["staffMembers"]!).OfType<JsonObject>()
            .Select(staff => staff["staffName"]!.GetValue<string>().Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return ((JsonArray)current["staffMembers"]!).OfType<JsonObject>()
            .Select(staff => staff["staffName"]!.GetValue<string>().Trim())
            .Where(name => !remaining.Contains(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static void EnsureNoWorkingStaffRemoved(JsonObject candidate, JsonObject current, IEnumerable<CashVaultShiftSnapshot> shifts)
    {
        var removed = RemovedStaffNames(candidate, current);
        // Only shifts that CashVaultDefaults.IsStaffShiftOpen reports as open count, and shift
        // names are trimmed to match the trimmed removed set.
        if (shifts.Any(shift => CashVaultDefaults.IsStaffShiftOpen(shift) && removed.Contains(shift.StaffName.Trim())))
            throw new StaffWorkingDeletionException();
    }

    public static bool IsRedactedPassword(string? value)
    {
        // Null becomes empty and surrounding whitespace is ignored, so " ******** " still counts
        // as redacted.
        var text = (value ?? string.Empty).Trim();
        return string.Equals(text, RedactedPasswordSentinel, StringComparison.Ordinal) ||
            string.Equals(text, "__REDACTED__", StringComparison.OrdinalIgnoreCase);
    }

    public static JsonObject Parse(string json, bool allowEmpty = false)
    {
        // Blank and oversize input is rejected before JsonNode.Parse runs; malformed JSON makes
        // JsonNode.Parse throw its own exception instead of this ArgumentException.
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaxDocumentBytes ||
            JsonNode.Parse(json) is not JsonObject root || root["staffMembers"] is not JsonArray staffMembers)
            throw new ArgumentException("근무자 정보 형식이 올바르지 않습니다.");
        // allowEmpty lets RedactPasswords accept a document with zero staff; ValidatePassword
        // passes false.
        if (!allowEmpty && staffMembers.Count == 0) throw new ArgumentException("근무자 정보가 비어 있습니다.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in staffMembers)
        {
            // The duplicate check uses the trimmed name and ignores case, so "Kim" and " kim "
            // collide; the 200-character limit is applied to the untrimmed text.
            if (node is not JsonObject staff || staff["staffName"]?.GetValue<string>() is not { } name ||
                string.IsNullOrWhiteSpace(name) || name.Length > 200 || !names.Add(name.Trim()))
                throw new ArgumentException("근무자 이름이 비어 있거나 중복되어 있습니다.");
            // Writes the trimmed name back, so later lookups and the returned root see normalized
            // names.
            staff["staffName"] = name.Trim();
            // 근무자별 식대 한도는 음수·비숫자를 거부한다.
            var allowanceNode = staff["dailyMealAllowance"];
            // GetValue<int> throws when the value is not an integer JSON number, which is what
            // rejects non-numeric values; a JSON null comes back as a null node and is skipped.
            if (allowanceNode is not null && allowanceNode.GetValue<int>() < 0)
                throw new ArgumentException("식대 한도는 0 이상의 금액이어야 합니다.");
            // password/role이 문자열이 아니면 여기서 거부해 저장과 인증 진입점이 같은 형식 보장을 공유한다.
            var passwordNode = staff["password"];
            // The result is discarded; the call exists only so that GetValue<string> throws on a
            // non-string value.
            if (passwordNode is not null) _ = passwordNode.GetValue<string>();
            var roleNode = staff["role"];
            if (roleNode is not null) _ = roleNode.GetValue<string>();
        }
        return root;
    }

    public static string RedactPasswords(string json)
    {
        // Parse validates and normalizes first, so an invalid document throws instead of being
        // returned unredacted.
        var document = Parse(json, allowEmpty: true);
        if (document["staffMembers"] is JsonArray staffMembers)
            foreach (var staff in staffMembers.OfType<JsonObject>())
            {
                // Missing, empty and whitespace-only passwords are all written back as an empty
                // string, so every staff entry in the output has a password field.
                var hasPassword = (staff["password"]?.GetValue<string>()?.Trim() ?? string.Empty).Length > 0;
                // 비밀번호가 있으면 sentinel 1개로 치환한다.
                staff["password"] = hasPassword ? RedactedPasswordSentinel : string.Empty;
            }
        return document.ToJsonString();
    }

    /// <summary>
    /// 직원 화면용 가림값을 현재 저장본의 비밀번호로 복원하되, 이름 변경 요청에서는
    /// 변경 전 행을 명시적으로 매칭한다.
    /// </summary>
    public static void RestoreRedactedPasswords(JsonObject candidate, JsonObject? current)
    {
        if (candidate["staffMembers"] is not JsonArray staffMembers) return;
        // Maps each trimmed current name to its real password; empty values and sentinels are left
        // out.
        var currentPasswords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Holds one entry per current array element, with empty placeholders for unnamed or
        // non-object rows, so indexes line up with current positions for the row-order fallback.
        var currentRows = new List<(string Name, string Password)>();
        if (current?["staffMembers"] is JsonArray currentStaffMembers)
            foreach (var node in currentStaffMembers)
                if (node is JsonObject staff && staff["staffName"]?.GetValue<string>() is { } nameText &&
                    !string.IsNullOrWhiteSpace(nameText))
                {
                    var name = nameText.Trim();
                    var currentPassword = staff["password"]?.GetValue<string>()?.Trim() ?? string.Empty;
                    var storedPassword = currentPassword.Length > 0 && !IsRedactedPassword(currentPassword) ? currentPassword : string.Empty;
                    if (storedPassword.Length > 0) currentPasswords[name] = storedPassword;
                    currentRows.Add((name, storedPassword));
                }
                else currentRows.Add((string.Empty, string.Empty));
        // Collects the trimmed names in the candidate; the row fallback uses it to confirm that a
        // current row's name no longer appears.
        var currentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in staffMembers)
            if (node is JsonObject staff && staff["staffName"]?.GetValue<string>() is { } name && !string.IsNullOrWhiteSpace(name))
                currentNames.Add(name.Trim());

        for (var index = 0; index < staffMembers.Count; index++)
        {
            if (staffMembers[index] is not JsonObject staff || staff["staffName"]?.GetValue<string>() is not { } nameText ||
                string.IsNullOrWhiteSpace(nameText)) continue;
            var name = nameText.Trim();
            var originalName = staff["originalStaffName"]?.GetValue<string>()?.Trim() ?? string.Empty;
            // originalStaffName is removed from every named candidate entry before the redaction
            // check, so the hint is never stored, even when the password was changed.
            staff.Remove("originalStaffName");
            // Entries carrying a real new password, or an empty one, keep it exactly as given.
            if (!IsRedactedPassword(staff["password"]?.GetValue<string>()?.Trim() ?? string.Empty)) continue;
            // Resolution order is same name, then originalStaffName, then same index, then the
            // first-time owner default, otherwise an exception. Example: current [A:pw1, B:pw2],
            // candidate [A:sentinel, C:sentinel] with no original names. A gets pw1 by name. C has
            // no name match, the counts are equal, and index 1 holds B, which is absent from the
            // candidate, so C receives pw2.
            if (currentPasswords.TryGetValue(name, out var password))
                staff["password"] = password;
            else if (!string.IsNullOrWhiteSpace(originalName) && currentPasswords.TryGetValue(originalName, out password))
                staff["password"] = password;
            // 삭제 후 동일한 이름으로 재추가된 직원은 이전 직원의 비밀번호를 상속하지 않는다.
            // 같은 순서의 행은 행 수가 같고 이전 이름이 남아 있지 않을 때만 확인하며,
            // 그 외에는 저장을 거부한다.
            else if (staffMembers.Count == currentRows.Count && index < currentRows.Count &&
                     currentRows[index].Password.Length > 0 && !currentNames.Contains(currentRows[index].Name))
                staff["password"] = currentRows[index].Password;
            // 근무자가 아직 없는 첫 초기화에서만 사장님 기본 비밀번호를 넣는다.
            else if (string.Equals(name, "사장님", StringComparison.Ordinal) && !HasMembers(current)) staff["password"] = "1234";
            else if (string.Equals(name, "사장님", StringComparison.Ordinal))
                throw new ArgumentException("근무자 '" + name + "'의 기존 비밀번호를 확인할 수 없습니다. 비밀번호를 다시 설정해 주세요.");
            else throw new ArgumentException("근무자 '" + name + "'의 기존 비밀번호를 확인할 수 없습니다. 이름을 변경할 때는 비밀번호를 다시 설정해 주세요.");
        }
    }

    public static bool HasMembers(JsonObject? document)
    {
        return document?["staffMembers"] is JsonArray staffMembers && staffMembers.Count > 0;
    }

    /// <summary>
    /// A missing revision yields an empty string; a non-string value throws.
    /// </summary>
    public static string Revision(JsonObject document) => document["revision"]?.GetValue<string>() ?? string.Empty;

    public static StaffPasswordValidationResult ValidatePassword(string? json, StaffPasswordValidationRequest request)
    {
        // Checked before Parse, so a missing document gives a result instead of an exception; a
        // malformed one still throws from Parse.
        if (string.IsNullOrWhiteSpace(json))
            return new StaffPasswordValidationResult(false, "DB 서버에 근무자 정보가 등록되어 있지 않습니다.");
        var name = (request.StaffName ?? string.Empty).Trim();
        var password = (request.Password ?? string.Empty).Trim();
        // The sentinel itself can never be used as a password, and the 512 limit applies after
        // trimming.
        if (name.Length == 0 || password.Length == 0 || password.Length > 512 || IsRedactedPassword(password))
            return new StaffPasswordValidationResult(false, "근무자와 비밀번호를 입력해 주세요.");
        // The owner check is ordinal and case-sensitive, unlike the staff lookup below, which
        // ignores case.
        if (request.RequireOwner && !string.Equals(name, "사장님", StringComparison.Ordinal))
            return new StaffPasswordValidationResult(false, "사장님 계정으로 확인해 주세요.");
        // Takes the first entry whose staffName equals the request name ignoring case; Parse has
        // already trimmed stored names, so a padded stored name still matches.
        var staff = Parse(json, false)["staffMembers"]!.AsArray()
            .FirstOrDefault(item => string.Equals(item?["staffName"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase));
        var stored = staff?["password"]?.GetValue<string>()?.Trim() ?? string.Empty;
        // Both sides are hashed to 32-byte SHA-256 digests, so FixedTimeEquals always compares
        // buffers of equal length. The stored value is trimmed just like the input. An unknown
        // name leaves stored empty, and the check fails.
        var valid = stored.Length > 0 && !IsRedactedPassword(stored) && CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(Encoding.UTF8.GetBytes(stored)), SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        return new StaffPasswordValidationResult(valid, valid ? string.Empty : "DB 서버에 등록된 근무자 또는 비밀번호가 일치하지 않습니다.");
    }
}
