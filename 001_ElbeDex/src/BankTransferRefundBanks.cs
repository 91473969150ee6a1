namespace ElbeDex;

/// <summary>
/// Brand palette (background + logo-text ink) for the Korean banks that back the
/// bank-transfer refund account picker.
/// </summary>
public static class BankTransferRefundBanks
{
    /// <summary>
    /// Number of banks at the head of <see cref="All"/> that make up the primary set.
    /// </summary>
    public const int PrimaryCount = 10;


    /// <summary>
    /// Order matters: the first PrimaryCount entries form the primary set, and Find returns the
    /// earliest match, so moving a bank changes both the primary set and which entry a
    /// contained-name lookup returns.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Bank> All { get; } =
    [
        new Bank("국민은행", "KB", "#FFBC00", "#3A2A00"),
        new Bank("신한은행", "신한", "#0046FF", "#FFFFFF"),
        new Bank("우리은행", "우리", "#0067AC", "#FFFFFF"),
        new Bank("하나은행", "하나", "#009490", "#FFFFFF"),
        new Bank("농협은행", "NH", "#00A84D", "#FFFFFF"),
        new Bank("기업은행", "IBK", "#004C9C", "#FFFFFF"),
        new Bank("카카오뱅크", "카뱅", "#FEE500", "#3C1E1E"),
        new Bank("토스뱅크", "토스", "#0064FF", "#FFFFFF"),
        new Bank("케이뱅크", "K", "#2D2A8F", "#FFFFFF"),
        new Bank("새마을금고", "MG", "#1D63B5", "#FFFFFF"),
        new Bank("우체국", "우체", "#E3242B", "#FFFFFF"),
        new Bank("수협은행", "Sh", "#0072BC", "#FFFFFF"),
        new Bank("신협", "신협", "#0A5EAA", "#FFFFFF"),
        new Bank("산업은행", "KDB", "#0D4EA6", "#FFFFFF"),
        new Bank("씨티은행", "씨티", "#056DAE", "#FFFFFF"),
        new Bank("SC제일은행", "SC", "#0F7B3E", "#FFFFFF"),
        new Bank("부산은행", "BNK", "#D7282F", "#FFFFFF"),
        new Bank("경남은행", "경남", "#C8102E", "#FFFFFF"),
        new Bank("대구은행", "iM", "#00A1E0", "#FFFFFF"),
        new Bank("광주은행", "광주", "#0A3E8E", "#FFFFFF"),
        new Bank("전북은행", "JB", "#1B4A9B", "#FFFFFF"),
        new Bank("제주은행", "제주", "#1F6FB5", "#FFFFFF")
    ];

    /// <summary>Matches a detected (or typed) holder-bank name to an entry, ignoring whitespace/case.</summary>
    public static Bank? Find(string? name)
    {
        // All whitespace is stripped, not only the ends, so "국민 은행" matches "국민은행"; null or
        // whitespace-only input returns null.
        string compact = new string((name ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        if (compact.Length == 0)
        {
            return null;
        }

        // An exact match wins first; failing that, the first bank whose name occurs inside the
        // input, so "KB국민은행" resolves to 국민은행.
        return All.FirstOrDefault(bank => string.Equals(bank.Name, compact, System.StringComparison.OrdinalIgnoreCase))
            ?? All.FirstOrDefault(bank => compact.Contains(bank.Name, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Brand swatch for one Korean bank: display name, short logo text, and fill colors.</summary>
    /// <param name="Name">Bank display name (e.g., "국민은행").</param>
    /// <param name="Logo">Short logo text rendered on the brand swatch (e.g., "KB").</param>
    /// <param name="Color">Brand fill color as a hex string (e.g., "#0046FF").</param>
    /// <param name="LogoInk">Foreground ink for the logo text (e.g., "#FFFFFF"); defaults to white.</param>
    public sealed record Bank(string Name, string Logo, string Color, string LogoInk = "#FFFFFF");
}
