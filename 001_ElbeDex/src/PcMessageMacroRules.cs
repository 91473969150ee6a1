using System.Text.RegularExpressions;

namespace ElbeDex;

public static class PcMessageMacroRules
{
    /// <summary>
    /// A variable is a {name} placeholder filled per PC when the macro is sent.
    /// </summary>
    private static readonly Regex VariablePattern = new(@"\{[^{}\s]{1,40}\}", RegexOptions.CultureInvariant);

    public static bool HasAnyVariable(string? body) => !string.IsNullOrEmpty(body) && VariablePattern.IsMatch(body);

    /// <summary>
    /// Checks a macro document the way the schedule and auto-reply rules check theirs: a
    /// non-negative revision, and for every macro a unique identifier id, a name, and a body of at
    /// most 300 characters that normalization leaves unchanged. error names the first failure.
    /// </summary>
    public static bool Validate(PcMessageMacroDocument? document, out string error)
    {
        error = string.Empty;
        if (document?.Macros is null || document.Revision < 0)
        {
            error = "document";
            return false;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var macro in document.Macros)
        {
            if (macro is null || string.IsNullOrEmpty(macro.Id) ||
                InputSecurity.NormalizeIdentifier(macro.Id, 80, "") != macro.Id || !ids.Add(macro.Id))
            {
                error = "id";
                return false;
            }

            if (string.IsNullOrWhiteSpace(macro.Name) || macro.Key < 0 || macro.Order < 0)
            {
                error = "fields:" + macro.Id;
                return false;
            }

            if (string.IsNullOrEmpty(macro.Body) || macro.Body.Length > 300 ||
                InputSecurity.NormalizePlainText(macro.Body, 300, allowLineBreaks: true) != macro.Body)
            {
                error = "body:" + macro.Id;
                return false;
            }
        }

        return true;
    }
}
