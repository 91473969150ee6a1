/*
 * Holds one Win4POS command: its name, ordered inputs, output keys to read back, a description and
 * a cancel flag. Get looks up an input, and ToSummary hands the inputs to KpnWin4PosSummary.Build
 * with cmd and desc placed ahead, masking the 식별번호 value first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public sealed record KpnWin4PosTransactionRequest(
    string Command,
    IReadOnlyList<KeyValuePair<string, string>> Inputs,
    IReadOnlyList<string> OutputKeys,
    string Description,
    bool IsCancel = false)
{
    /// <summary>입력값 조회(없으면 빈 문자열).</summary>
    public string Get(string key)
    {
        // Scans in list order, so with duplicate keys the first match wins.
        foreach (var pair in Inputs)
        {
            // The comparison is ordinal, so keys are case-sensitive.
            if (string.Equals(pair.Key, key, StringComparison.Ordinal))
            {
                return pair.Value;
            }
        }

        // A missing key yields an empty string, never null.
        return string.Empty;
    }

    /// <summary>
    /// 거래 요약. 식별번호는 마스킹해서 싣는다.
    /// </summary>
    public string ToSummary() =>
        KpnWin4PosSummary.Build(
            Inputs.Select(input =>
                string.Equals(input.Key, "식별번호", StringComparison.Ordinal)
                    ? new KeyValuePair<string, string>(input.Key, CashReceiptIdentifiers.Mask(input.Value))
                    : input),
            new KeyValuePair<string, string>(KpnWin4PosSummary.CommandKey, Command),
            new KeyValuePair<string, string>("desc", Description));
}
