/*
 * Lists the known seat types and maps free text onto them.
 */
namespace ElbeDex;

public static class SeatTypes
{
	public const string General = "일반석";
	public const string Couple = "커플석";
	public const string Adult = "성인석";
	public const string Youth = "청소년석";
	public const string Premium = "프리미엄석";

	private static readonly string[] Values =
	[
		General,
		Couple,
		Adult,
		Youth,
		Premium,
	];

	public static IReadOnlyList<string> All => Values;

	public static string Normalize(string seatType)
	{
		var trimmed = (seatType ?? string.Empty).Trim();
		if (string.IsNullOrWhiteSpace(trimmed))
		{
			return General;
		}

		// Runs of spaces collapse to one, and a case-insensitive match returns the canonical
		// constant; unknown text comes back compacted rather than rejected, while blank input
		// becomes General.
		var compacted = string.Join(' ', trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries));
		return Values.FirstOrDefault(value => string.Equals(value, compacted, StringComparison.OrdinalIgnoreCase)) ?? compacted;
	}
}
