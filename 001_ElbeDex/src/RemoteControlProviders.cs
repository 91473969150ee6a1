/*
 * Maps provider names to two canonical identifiers and answers every provider check through that
 * mapping, so the predicates always agree with Normalize.
 */
using System;

namespace ElbeDex;

public static class RemoteControlProviders
{
    public const string RustDesk = "rustdesk";
    public const string SunshineMoonlight = "sunshine-moonlight";

    /// <summary>Maps any Sunshine/Moonlight alias to the canonical provider; everything else is RustDesk.</summary>
    public static string Normalize(string provider)
    {
        var trimmed = (provider ?? string.Empty).Trim();
        // Three aliases, compared ignoring case after trimming, select Sunshine/Moonlight; for
        // example " Moonlight " gives "sunshine-moonlight".
        if (trimmed.Equals(SunshineMoonlight, StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("moonlight", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("sunshine", StringComparison.OrdinalIgnoreCase))
        {
            return SunshineMoonlight;
        }

        // Null, empty and unknown names, such as "vnc", all become RustDesk rather than failing.
        return RustDesk;
    }

    public static bool IsRustDesk(string provider) =>
        string.Equals(Normalize(provider), RustDesk, StringComparison.OrdinalIgnoreCase);

    public static bool IsSunshineMoonlight(string provider) =>
        string.Equals(Normalize(provider), SunshineMoonlight, StringComparison.OrdinalIgnoreCase);

    public static bool SupportsInputModes(string provider)
    {
        var normalized = Normalize(provider);
        // Normalize returns only one of these two values, so this returns true for every input.
        return string.Equals(normalized, RustDesk, StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, SunshineMoonlight, StringComparison.OrdinalIgnoreCase);
    }
}
