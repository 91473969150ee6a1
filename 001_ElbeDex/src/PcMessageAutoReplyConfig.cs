/*
 * Holds the auto-reply settings and message macros as revisioned records, with save results that
 * report success, a revision conflict or an error. The rules build the default settings and
 * validate them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed record PcMessageAutoReplySettings(int Revision, bool Enabled, string Body, int CooldownMinutes);

public sealed record PcMessageAutoReplySaveResult(bool Saved, bool Conflict, PcMessageAutoReplySettings Document, string Error = "");

public static class PcMessageAutoReplyRules
{
    /// <summary>
    /// The default is revision 0, disabled, with a 30-minute cooldown.
    /// </summary>
    public static PcMessageAutoReplySettings CreateDefault() => new(0, false, "지금 근무자가 잠시 자리를 비웠어요. 5분 안에 확인하고 답드릴게요.", 30);

    public static bool Validate(PcMessageAutoReplySettings? settings)
        => settings is { Revision: >= 0 } && settings.CooldownMinutes is 10 or 30 or 60 && !string.IsNullOrEmpty(settings.Body)
           && settings.Body.Length <= 300 && InputSecurity.NormalizePlainText(settings.Body, 300, allowLineBreaks: true) == settings.Body;
}

public sealed record PcMessageMacro(string Id, string Group, string Name, string Body, int Key, string Action, bool Broadcast, int Order);

public sealed record PcMessageMacroDocument(int Revision, List<PcMessageMacro> Macros);

public sealed record PcMessageMacroSaveResult(bool Saved, bool Conflict, PcMessageMacroDocument Document, string Error = "");
