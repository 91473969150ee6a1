/*
 * Defines the counter announcement scripts: the known event keys, their built-in texts, custom
 * text overrides held in the settings snapshot, and how a seat number is broken into spoken
 * tokens. The settings helpers repair a stored snapshot, and script lists are cleaned to at most
 * one override per known key. Text is cleaned and capped before it is stored, looked up or spoken.
 * A null Scripts list means "not supplied" and is kept distinct from an empty list.
 */
namespace ElbeDex;

public static class CounterAnnouncementSettingsDefaults
{
    public static CounterAnnouncementSettingsSnapshot CreateDefaultSettings()
    {
        // All ten flags are on, and Scripts is null, so no custom text is set.
        return new CounterAnnouncementSettingsSnapshot(true, true, true, true, true, true, true, true, true, true, null);
    }

    public static CounterAnnouncementSettingsSnapshot Normalize(CounterAnnouncementSettingsSnapshot settings)
    {
        if (settings == null)
        {
            return CreateDefaultSettings();
        }

        // A null Scripts list stays null rather than becoming empty, so PreserveScriptsIfMissing
        // can still tell that no scripts were given.
        return settings.Scripts == null
            ? settings
            : settings with { Scripts = CounterAnnouncementScripts.Normalize(settings.Scripts) };
    }

    public static CounterAnnouncementSettingsSnapshot PreserveScriptsIfMissing(
        CounterAnnouncementSettingsSnapshot stored,
        CounterAnnouncementSettingsSnapshot incoming)
    {
        // Only a null incoming Scripts falls back to the stored scripts, so an empty list clears
        // them. A null stored snapshot yields null Scripts.
        return incoming.Scripts != null
            ? incoming
            : incoming with { Scripts = stored?.Scripts };
    }
}

public static class CounterAnnouncementScripts
{
    public const string MemberSessionStarted = "member-start";
    public const string GuestSessionStarted = "guest-start";
    public const string UsageEnded = "usage-end";
    public const string ScreenLocked = "screen-lock";
    public const string ProductOrder = "product-order";
    public const string BankTransferTimeCharge = "bank-time-charge";
    public const string BankTransferProductOrder = "bank-product-order";
    public const string PaidGameDuplicate = "paid-game-duplicate";
    public const string ClientMessage = "client-message";
    public const int MaxTextLength = 80;

    public const string SeatNumberSuffix = "번 ";
    /// <summary>
    /// Room for SeatNumberSuffix, which is two characters, added before a text of at most
    /// MaxTextLength.
    /// </summary>
    public const int MaxSpokenTextLength = MaxTextLength + 2;

    public static IReadOnlyList<string> Keys { get; } =
    [
        MemberSessionStarted,
        GuestSessionStarted,
        UsageEnded,
        ScreenLocked,
        ProductOrder,
        BankTransferTimeCharge,
        BankTransferProductOrder,
        PaidGameDuplicate,
        ClientMessage
    ];

    /// <summary>
    /// Lists every token SeatNumberTokenTexts can return: 9 ones, 9 tens and 5 hundreds, 23 in all.
    /// The hundreds stop at 5 to match the 500 seat cap.
    /// </summary>
    public static IReadOnlyList<string> AllSeatNumberTokenTexts { get; } =
        Enumerable.Range(1, 9).Select(digit => DigitText(digit, "")).Concat(
        Enumerable.Range(1, 9).Select(digit => DigitText(digit, "십"))).Concat(
        Enumerable.Range(1, 5).Select(digit => DigitText(digit, "백"))).ToList();

    public static bool IsKnownKey(string key)
    {
        return key != null && Keys.Contains(key, StringComparer.Ordinal);
    }

    public static bool UsesSeatNumber(string key)
    {
        // Every known key takes a seat number except the two bank-transfer keys.
        return IsKnownKey(key)
               && key != BankTransferTimeCharge
               && key != BankTransferProductOrder;
    }

    public static string DefaultText(string key)
    {
        // An unknown key yields an empty string.
        return key switch
        {
            MemberSessionStarted => "자리에서 회원으로 사용을 시작합니다.",
            GuestSessionStarted => "자리에서 비회원으로 사용을 시작합니다.",
            UsageEnded => "자리에서 사용을 종료합니다.",
            ScreenLocked => "자리에서 화면 잠금 했습니다.",
            ProductOrder => "자리에서 상품 주문이 들어왔습니다.",
            BankTransferTimeCharge => "계좌이체 입금 확인되어 자동으로 시간 충전 완료 했습니다.",
            BankTransferProductOrder => "계좌이체 입금이 확인되어 상품주문 상태를 결제완료로 변경했습니다.",
            PaidGameDuplicate => "자리에서 유료게임을 중복으로 시작합니다.",
            ClientMessage => "자리에서 메세지가 도착했습니다.",
            _ => string.Empty
        };
    }

    public static string NormalizeText(string text)
    {
        var normalized = ClientEntryRestrictionAnnouncementPolicy.NormalizeText(text);
        // After the shared cleanup, the text is cut to 80 characters and trailing whitespace is
        // trimmed, so a cut text can end up shorter than 80.
        return normalized.Length <= MaxTextLength
            ? normalized
            : normalized[..MaxTextLength].TrimEnd();
    }

    public static IReadOnlyList<CounterAnnouncementScriptSnapshot> Normalize(
        IEnumerable<CounterAnnouncementScriptSnapshot> scripts)
    {
        if (scripts == null)
        {
            return [];
        }

        // Entries are applied in input order, so a later entry for a key replaces an earlier one.
        var byKey = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var script in scripts)
        {
            if (script == null || !IsKnownKey(script.Key))
            {
                continue;
            }

            var text = NormalizeText(script.Text);
            // An empty text or one equal to the default drops any earlier override for that key.
            // For example, "custom" followed by the default text for the same key leaves no entry.
            if (text.Length == 0 || string.Equals(text, DefaultText(script.Key), StringComparison.Ordinal))
            {
                byKey.Remove(script.Key);
                continue;
            }

            byKey[script.Key] = text;
        }

        // Output follows the order of Keys, not the input order.
        return Keys
            .Where(byKey.ContainsKey)
            .Select(key => new CounterAnnouncementScriptSnapshot(key, byKey[key]))
            .ToList();
    }

    public static string CustomText(CounterAnnouncementSettingsSnapshot settings, string key)
    {
        var scripts = settings?.Scripts;
        if (scripts == null || scripts.Count == 0)
        {
            return string.Empty;
        }

        // If a key appears more than once, the last entry wins, matching Normalize.
        var script = scripts.LastOrDefault(candidate =>
            candidate != null && string.Equals(candidate.Key, key, StringComparison.Ordinal));
        var text = NormalizeText(script?.Text);
        // An empty result means "use the default", even when the stored text only repeats it.
        return string.Equals(text, DefaultText(key), StringComparison.Ordinal)
            ? string.Empty
            : text;
    }

    public static string BuildSpokenText(string key, string text)
    {
        var normalized = NormalizeText(text);
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        // The two-character seat suffix goes in front only for keys that announce a seat.
        return UsesSeatNumber(key) ? SeatNumberSuffix + normalized : normalized;
    }

    public static IReadOnlyList<string> SeatNumberTokenTexts(int seatNumber)
    {
        // Seats outside 1 to 500 give no tokens.
        if (seatNumber is < 1 or > 500)
        {
            return [];
        }

        // For 215 the tokens are hundreds 2, then "십" alone (a 1 takes no digit word), then ones
        // 5. For 110 there is no ones token.
        var tokens = new List<string>();
        var remaining = seatNumber;
        if (remaining >= 100)
        {
            tokens.Add(DigitText(remaining / 100, "백"));
            remaining %= 100;
        }

        if (remaining >= 10)
        {
            tokens.Add(DigitText(remaining / 10, "십"));
            remaining %= 10;
        }

        if (remaining > 0)
        {
            tokens.Add(DigitText(remaining, ""));
        }

        return tokens;
    }

    private static string DigitText(int digit, string unit)
    {
        var digitText = digit switch
        {
            1 => "일",
            2 => "이",
            3 => "삼",
            4 => "사",
            5 => "오",
            6 => "육",
            7 => "칠",
            8 => "팔",
            9 => "구",
            _ => string.Empty
        };
        // A 1 before a unit is dropped, so DigitText(1, "백") returns just the unit. A 1 with no
        // unit keeps its digit word.
        return unit.Length > 0 && digit == 1
            ? unit
            : digitText + unit;
    }
}
