/*
 * Maps each board type to its allowed post workflow states and to a display label for a state,
 * with both lookups keyed on the normalized board type.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public static class CommunityPostWorkflow
{
    public const string None = "";
    public const string Answered = "answered";
    public const string Submitted = "submitted";
    public const string Reviewing = "reviewing";
    public const string Done = "done";
    public const string Rejected = "rejected";

    public static IReadOnlyList<string> AllowedFor(string boardType) =>
        CommunityBoardTypes.Normalize(boardType) switch
        {
            CommunityBoardTypes.Qna => [None, Answered],
            CommunityBoardTypes.Form => [Submitted, Reviewing, Done, Rejected],
            _ => Array.Empty<string>(),
        };

    /// <summary>
    /// A null state is treated as empty; Qna posts show the waiting label for every state except
    /// Answered, Form posts fall back to the default label for Submitted or unknown states, and
    /// other board types get an empty label.
    /// </summary>
    public static string Label(string boardType, string state) =>
        (CommunityBoardTypes.Normalize(boardType), state ?? string.Empty) switch
        {
            (CommunityBoardTypes.Qna, Answered) => "답변 완료",
            (CommunityBoardTypes.Qna, _) => "답변 대기",
            (CommunityBoardTypes.Form, Reviewing) => "검토 중",
            (CommunityBoardTypes.Form, Done) => "처리 완료",
            (CommunityBoardTypes.Form, Rejected) => "반려",
            (CommunityBoardTypes.Form, _) => "접수",
            _ => string.Empty,
        };
}
