/*
 * Turns a PC number and seat type into a display label: the seat number is the PC number's digits
 * read as a positive integer ("PC-007" gives "7"), else the trimmed text, or "0" when blank.
 */
using System.Globalization;

namespace ElbeDex;

public static class SeatDisplayFormatter
{
	public static string FormatSeatLabel(string pcNumber, string seatType)
		=> $"{ExtractSeatNumberText(pcNumber)}번 {SeatTypes.Normalize(seatType)}";

	public static string ExtractSeatNumberText(string pcNumber)
	{
		var digits = new string((pcNumber ?? string.Empty).Trim().Where(char.IsDigit).ToArray());
		if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number > 0)
		{
			return number.ToString(CultureInfo.InvariantCulture);
		}

		var trimmed = (pcNumber ?? string.Empty).Trim();
		return string.IsNullOrWhiteSpace(trimmed) ? "0" : trimmed;
	}
}
