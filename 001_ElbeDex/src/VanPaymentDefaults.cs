/*
 * Cleans up stored payment-terminal settings, transaction history and app cancel-request history
 * so that the rest of the program gets bounded, predictable values. Text and identifiers are
 * passed through InputSecurity with per-field length caps, and numbers are clamped to fixed
 * ranges. Timestamps are re-serialized as round-trip UTC strings. Each history method normalizes
 * its entries one by one, drops entries that lack required ids, and sorts newest first. Card
 * company names for app-POS transactions are rebuilt from issuer and acquirer codes when the
 * stored name is only a code label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public static class VanPaymentDefaults
{
    /// <summary>
    /// Shared length caps handed to InputSecurity; fields with their own limits (40, 64, 300, 500)
    /// pass literal values instead.
    /// </summary>
    private const int MaxIdLength = 80;
    private const int MaxNameLength = 120;
    private const int MaxDetailLength = 1000;

    /// <summary>
    /// Starting settings: payments disabled, the "mock" provider selected, TCP to the loopback
    /// address with port 0, and a 30-second timeout, which lies inside the 3–180 range that
    /// Normalize enforces.
    /// </summary>
    public static VanPaymentSettingsSnapshot CreateDefaultSettings()
    {
        return new VanPaymentSettingsSnapshot(
            IsEnabled: false,
            TestMode: false,
            SelectedProviderId: "mock",
            ProviderOptions: VanProviderIds.CreateDefaultOptions(),
            MerchantId: string.Empty,
            TerminalId: string.Empty,
            StoreName: "",
            ConnectionMode: "tcp",
            IpAddress: "127.0.0.1",
            Port: 0,
            SerialPort: "COM1",
            BaudRate: 9600,
            HttpEndpoint: string.Empty,
            DllPath: string.Empty,
            TimeoutSeconds: 30,
            AutoApproveMock: false,
            PrintReceipt: false,
            KpnProductSerialNumber: string.Empty);
    }

    /// <summary>
    /// A null snapshot becomes the defaults. Otherwise a copy is returned whose fields are each
    /// re-normalized, and any field not named in the with-expression is carried over unchanged.
    /// </summary>
    public static VanPaymentSettingsSnapshot Normalize(VanPaymentSettingsSnapshot? settings)
    {
        if (settings == null)
        {
            return CreateDefaultSettings();
        }

        var selectedProviderId = VanProviderIds.Normalize(settings.SelectedProviderId);
        var options = NormalizeProviderOptions(settings.ProviderOptions);
        // Makes sure the selected provider always has an entry, so a provider id outside the
        // defaults still shows up as an enabled option with its display name and an empty memo.
        if (options.All(option => !string.Equals(option.ProviderId, selectedProviderId, StringComparison.OrdinalIgnoreCase)))
        {
            options.Add(new VanProviderOptionSnapshot(
                selectedProviderId,
                VanProviderIds.GetDisplayName(selectedProviderId),
                true,
                ""));
        }

        // Clamps examples: Port 70000 becomes 65535, TimeoutSeconds 1 becomes 3 and 500 becomes
        // 180, and a negative BaudRate becomes 0.
        return settings with
        {
            SelectedProviderId = selectedProviderId,
            ProviderOptions = options,
            MerchantId = InputSecurity.NormalizeIdentifier(settings.MerchantId, MaxIdLength, ""),
            TerminalId = InputSecurity.NormalizeIdentifier(settings.TerminalId, MaxIdLength, ""),
            KpnProductSerialNumber = InputSecurity.NormalizeIdentifier(settings.KpnProductSerialNumber, MaxIdLength, ""),
            StoreName = InputSecurity.NormalizePlainText(settings.StoreName, MaxNameLength, false),
            ConnectionMode = VanConnectionModes.Normalize(settings.ConnectionMode),
            IpAddress = InputSecurity.NormalizePlainText(settings.IpAddress, MaxIdLength, false),
            Port = Math.Clamp(settings.Port, 0, 65535),
            SerialPort = InputSecurity.NormalizePlainText(settings.SerialPort, 40, false),
            BaudRate = Math.Clamp(settings.BaudRate, 0, 921600),
            HttpEndpoint = InputSecurity.NormalizePlainText(settings.HttpEndpoint, 300, false),
            DllPath = InputSecurity.NormalizePlainText(settings.DllPath, 500, false),
            TimeoutSeconds = Math.Clamp(settings.TimeoutSeconds, 3, 180),
            ExtraOptions = InputSecurity.NormalizePlainText(settings.ExtraOptions, MaxDetailLength, true),
            WirelessTerminalBusinessNo = InputSecurity.NormalizeIdentifier(string.IsNullOrWhiteSpace(settings.WirelessTerminalBusinessNo) ? settings.MerchantId : settings.WirelessTerminalBusinessNo, MaxIdLength, ""),
            WirelessTerminalCatId = InputSecurity.NormalizeIdentifier(string.IsNullOrWhiteSpace(settings.WirelessTerminalCatId) ? settings.TerminalId : settings.WirelessTerminalCatId, MaxIdLength, ""),
            WirelessTerminalAppCatId = InputSecurity.NormalizeIdentifier(settings.WirelessTerminalAppCatId, MaxIdLength, "")
        };
    }

    /// <summary>
    /// Uses Array.Empty, so repeated calls share one empty array and allocate no new one.
    /// </summary>
    public static VanPaymentTransactionHistorySnapshot CreateEmptyHistory()
    {
        return new VanPaymentTransactionHistorySnapshot(Array.Empty<VanPaymentTransactionSnapshot>());
    }

    /// <summary>
    /// Null or empty input yields a fresh empty history. Otherwise null entries are dropped, each
    /// remaining entry goes through NormalizeTransaction, entries whose id is still blank are
    /// removed, and the rest are ordered by completion time, newest first.
    /// </summary>
    public static VanPaymentTransactionHistorySnapshot NormalizeHistory(VanPaymentTransactionHistorySnapshot? history)
    {
        if (history?.Transactions == null || history.Transactions.Count == 0)
        {
            return CreateEmptyHistory();
        }

        return new VanPaymentTransactionHistorySnapshot(history.Transactions
            .Where(transaction => transaction != null)
            .Select(NormalizeTransaction)
            .Where(transaction => !string.IsNullOrWhiteSpace(transaction.TransactionId))
            .OrderByDescending(transaction => ParseTimestamp(transaction.CompletedAtUtc))
            .ToList());
    }

    /// <summary>
    /// NormalizeIdentifier receives a new 32-hex-digit GUID ("N" format) as its third argument for
    /// TransactionId, and that resulting id is then passed as LocalRequestId's third argument.
    /// </summary>
    public static VanPaymentTransactionSnapshot NormalizeTransaction(VanPaymentTransactionSnapshot transaction)
    {
        var transactionId = InputSecurity.NormalizeIdentifier(transaction.TransactionId, MaxIdLength, Guid.NewGuid().ToString("N"));
        // The two app-POS provider ids are kept exactly as written (an ordinal, case-sensitive
        // match) instead of going through VanProviderIds.Normalize. Every other id is normalized.
        var normalizedProviderId = transaction.ProviderId is "nice-nvcat" or "nice-apppos"
            ? transaction.ProviderId
            : VanProviderIds.Normalize(transaction.ProviderId);
        // ParseTimestamp turns a missing or unparseable time into the current UTC time, so each
        // normalized transaction carries concrete timestamps.
        var requestedAt = NormalizeTimestamp(transaction.RequestedAtUtc);
        var completedAt = NormalizeTimestamp(transaction.CompletedAtUtc);
        var action = InputSecurity.NormalizeIdentifier(transaction.Action, 40, "authorize").ToLowerInvariant();
        // The raw response summary is normalized once, here, because the card-name lookup reads
        // its issuer and acquirer fields and the same value is stored back below.
        var rawResponseSummary = InputSecurity.NormalizePlainText(transaction.RawResponseSummary, MaxDetailLength, true);
        var resolvedCardName = InputSecurity.NormalizePlainText(ResolveNiceAppPosCardCompanyName(transaction.CardName, rawResponseSummary), MaxNameLength, false);
        return transaction with
        {
            TransactionId = transactionId,
            LocalRequestId = InputSecurity.NormalizeIdentifier(transaction.LocalRequestId, MaxIdLength, transactionId),
            OrderId = InputSecurity.NormalizeIdentifier(transaction.OrderId, MaxIdLength, ""),
            PcNumber = InputSecurity.NormalizeIdentifier(transaction.PcNumber, 64, "-"),
            MemberId = InputSecurity.NormalizeMemberIdentifier(transaction.MemberId, MaxIdLength, ""),
            MemberName = InputSecurity.NormalizePlainText(transaction.MemberName, MaxNameLength, false),
            ProviderId = normalizedProviderId,
            ProviderName = InputSecurity.NormalizePlainText(string.IsNullOrWhiteSpace(transaction.ProviderName) ? VanProviderIds.GetDisplayName(normalizedProviderId) : transaction.ProviderName, MaxNameLength, false),
            Action = action,
            PaymentMethod = VanPaymentMethods.Normalize(transaction.PaymentMethod),
            Amount = Math.Max(0, transaction.Amount),
            InstallmentMonths = Math.Clamp(transaction.InstallmentMonths, 0, 60),
            OriginalTransactionId = InputSecurity.NormalizeIdentifier(transaction.OriginalTransactionId, MaxIdLength, ""),
            ApprovalNumber = InputSecurity.NormalizeIdentifier(transaction.ApprovalNumber, MaxIdLength, ""),
            VanTraceNumber = InputSecurity.NormalizeIdentifier(transaction.VanTraceNumber, MaxIdLength, ""),
            CardName = resolvedCardName,
            CardMaskedNumber = InputSecurity.NormalizePlainText(transaction.CardMaskedNumber, 40, false),
            ResponseCode = InputSecurity.NormalizePlainText(transaction.ResponseCode, 40, false),
            ResponseMessage = InputSecurity.NormalizePlainText(transaction.ResponseMessage, MaxDetailLength, false),
            RequestedAtUtc = requestedAt,
            CompletedAtUtc = completedAt,
            RawRequestSummary = InputSecurity.NormalizePlainText(transaction.RawRequestSummary, MaxDetailLength, true),
            RawResponseSummary = rawResponseSummary,
            SourceDeviceKind = InputSecurity.NormalizeIdentifier(transaction.SourceDeviceKind, 40, ""),
            SourceDeviceId = InputSecurity.NormalizeIdentifier(transaction.SourceDeviceId, MaxIdLength, ""),
            SourceDeviceName = InputSecurity.NormalizePlainText(transaction.SourceDeviceName, MaxNameLength, false)
        };
    }

    /// <summary>
    /// Keeps the given card name unless it is blank, reads like a code label, or is the generic
    /// "카드" while the summary carries an issuerCd. It then tries, in order: the summary's issuerCd,
    /// a code pulled out of the card name, and the summary's acquirerCd. For example, the name
    /// "발급사코드: 05" with an empty summary resolves through the extracted code "05".
    /// </summary>
    public static string ResolveNiceAppPosCardCompanyName(string? cardName, string? rawResponseSummary = null)
    {
        var normalizedCardName = InputSecurity.NormalizePlainText(cardName, MaxNameLength, false);
        var normalizedSummary = InputSecurity.NormalizePlainText(rawResponseSummary, MaxDetailLength, true);
        var issuerCode = ReadSummaryField(normalizedSummary, "issuerCd");
        var hasIssuerCode = !string.IsNullOrWhiteSpace(issuerCode);
        if (!string.IsNullOrWhiteSpace(normalizedCardName)
            && !LooksLikeNiceAppPosCodeLabel(normalizedCardName)
            && !(hasIssuerCode && string.Equals(normalizedCardName, "카드", StringComparison.Ordinal)))
        {
            return normalizedCardName;
        }

        var resolvedCardName = ResolveNiceAppPosCardCompanyNameFromCode(issuerCode);
        if (!string.IsNullOrWhiteSpace(resolvedCardName))
        {
            return resolvedCardName;
        }

        resolvedCardName = ResolveNiceAppPosCardCompanyNameFromCode(ExtractNiceAppPosCardCode(normalizedCardName));
        if (!string.IsNullOrWhiteSpace(resolvedCardName))
        {
            return resolvedCardName;
        }

        resolvedCardName = ResolveNiceAppPosCardCompanyNameFromCode(ReadSummaryField(normalizedSummary, "acquirerCd"));
        if (!string.IsNullOrWhiteSpace(resolvedCardName))
        {
            return resolvedCardName;
        }

        // When no code maps to a name, a non-blank input name is replaced by the generic label
        // rather than left as a raw code label.
        return string.IsNullOrWhiteSpace(normalizedCardName) ? string.Empty : "카드";
    }

    public static AppPaymentCancelRequestHistorySnapshot CreateEmptyCancelRequestHistory()
    {
        return new AppPaymentCancelRequestHistorySnapshot(Array.Empty<AppPaymentCancelRequestSnapshot>());
    }

    /// <summary>
    /// Same shape as NormalizeHistory, but an entry also needs a non-blank OrderId, and sorting is
    /// by request time.
    /// </summary>
    public static AppPaymentCancelRequestHistorySnapshot NormalizeCancelRequestHistory(AppPaymentCancelRequestHistorySnapshot? history)
    {
        if (history?.Requests == null || history.Requests.Count == 0)
        {
            return CreateEmptyCancelRequestHistory();
        }

        return new AppPaymentCancelRequestHistorySnapshot(history.Requests
            .Where(request => request != null)
            .Select(NormalizeCancelRequest)
            .Where(request => !string.IsNullOrWhiteSpace(request.RequestId) && !string.IsNullOrWhiteSpace(request.OrderId))
            .OrderByDescending(request => ParseTimestamp(request.RequestedAtUtc))
            .ToList());
    }

    public static AppPaymentCancelRequestSnapshot NormalizeCancelRequest(AppPaymentCancelRequestSnapshot request)
    {
        var requestedAt = NormalizeTimestamp(request.RequestedAtUtc);
        // Blank claim and completion times stay empty rather than being parsed, because parsing
        // would stamp them with the current time and make unfinished requests look claimed or
        // completed.
        var claimedAt = string.IsNullOrWhiteSpace(request.ClaimedAtUtc) ? string.Empty : NormalizeTimestamp(request.ClaimedAtUtc);
        var completedAt = string.IsNullOrWhiteSpace(request.CompletedAtUtc) ? string.Empty : NormalizeTimestamp(request.CompletedAtUtc);
        return request with
        {
            RequestId = InputSecurity.NormalizeIdentifier(request.RequestId, MaxIdLength, Guid.NewGuid().ToString("N")),
            OrderId = InputSecurity.NormalizeIdentifier(request.OrderId, MaxIdLength, ""),
            Amount = Math.Max(0, request.Amount),
            PaymentMethod = VanPaymentMethods.Normalize(request.PaymentMethod),
            TargetDeviceKind = InputSecurity.NormalizeIdentifier(request.TargetDeviceKind, 40, "app").ToLowerInvariant(),
            TargetDeviceId = InputSecurity.NormalizeIdentifier(request.TargetDeviceId, MaxIdLength, ""),
            OriginalTransactionId = InputSecurity.NormalizeIdentifier(request.OriginalTransactionId, MaxIdLength, ""),
            ApprovalNumber = InputSecurity.NormalizeIdentifier(request.ApprovalNumber, MaxIdLength, ""),
            ApprovalDate = InputSecurity.NormalizeIdentifier(request.ApprovalDate, 40, ""),
            RequestedBy = InputSecurity.NormalizePlainText(request.RequestedBy, MaxNameLength, false),
            RequestedAtUtc = requestedAt,
            Status = AppPaymentCancelRequestStatuses.Normalize(request.Status),
            ClaimedAtUtc = claimedAt,
            CompletedAtUtc = completedAt,
            Message = InputSecurity.NormalizePlainText(request.Message, MaxDetailLength, false)
        };
    }

    /// <summary>
    /// True if the text matches the label-plus-code pattern or contains any of the four code-label
    /// words. The Contains checks also catch a label that has no valid code after it.
    /// </summary>
    private static bool LooksLikeNiceAppPosCodeLabel(string value)
    {
        var normalized = value ?? string.Empty;
        return NiceAppPosCardCodeLabelPattern.IsMatch(normalized)
            || normalized.Contains("발급사코드", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("매입사코드", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("issuerCd", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("acquirerCd", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the code captured after a label. Without a label, it splits on common separators and
    /// takes the last token of at least two letters or digits, so "abc 12" yields "12".
    /// </summary>
    private static string ExtractNiceAppPosCardCode(string? value)
    {
        var normalized = value ?? string.Empty;
        var match = NiceAppPosCardCodeLabelPattern.Match(normalized);
        if (match.Success)
        {
            return match.Groups["code"].Value;
        }

        return normalized
            .Split(new[] { ' ', ':', '=', ';', ',', '/', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .LastOrDefault(part => part.Length >= 2 && part.All(char.IsLetterOrDigit))
            ?? string.Empty;
    }

    /// <summary>
    /// Parses "key=value" pairs separated by ';' or '&amp;' and returns the trimmed value of the
    /// first pair whose key matches case-insensitively. Parts with no '=' or with '=' first are
    /// skipped. For example, reading "acquirerCd" from "issuerCd=05;acquirerCd=02" gives "02". Only
    /// the first '=' splits, so a value may itself contain '='.
    /// </summary>
    private static string ReadSummaryField(string? summary, string name)
    {
        var normalized = summary ?? string.Empty;
        foreach (var part in normalized.Split(new[] { ';', '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = part.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = part[..separatorIndex].Trim();
            if (!string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return part[(separatorIndex + 1)..].Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// The code is trimmed and upper-cased before matching, so " ap " hits the "AP" entry. An
    /// unknown or null code gives an empty string, which callers treat as "try the next source".
    /// </summary>
    private static string ResolveNiceAppPosCardCompanyNameFromCode(string code)
    {
        return (code ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "01" => "BC카드",
            "02" => "국민카드",
            "03" => "외환카드",
            "05" => "신한카드",
            "06" => "삼성카드",
            "07" => "LG카드",
            "08" => "현대카드",
            "11" => "축협카드",
            "12" => "한미카드",
            "13" => "수협카드",
            "15" => "우리카드",
            "16" => "씨티카드",
            "21" => "제주비자",
            "22" => "광주비자",
            "23" => "전북카드",
            "29" => "하나카드",
            "31" => "JCB카드",
            "32" => "다이너스카드",
            "33" => "아멕스카드",
            "34" => "해외비자",
            "35" => "해외마스터",
            "38" => "롯데카드",
            "39" => "신세계한미",
            "AP" => "알리페이",
            "WP" => "위챗페이",
            "KK" => "카카오머니",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Starts from the default options and overlays each input option by normalized id,
    /// case-insensitively, so a later duplicate replaces an earlier one and defaults missing from
    /// the input are kept. For ids that have a default, only IsEnabled comes from the input, while
    /// the display name and memo come from the default.
    /// </summary>
    private static List<VanProviderOptionSnapshot> NormalizeProviderOptions(IReadOnlyList<VanProviderOptionSnapshot>? options)
    {
        var defaultsById = VanProviderIds.CreateDefaultOptions()
            .ToDictionary(option => option.ProviderId, StringComparer.OrdinalIgnoreCase);
        var byId = defaultsById
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);

        foreach (var option in options ?? Array.Empty<VanProviderOptionSnapshot>())
        {
            var providerId = VanProviderIds.Normalize(option.ProviderId);
            var hasDefault = defaultsById.TryGetValue(providerId, out var defaultOption);
            var displayName = hasDefault
                ? defaultOption!.DisplayName
                : option.DisplayName;
            // A blank display name, or one that fails the text check, is replaced with the
            // provider's standard display name.
            if (string.IsNullOrWhiteSpace(displayName) || LooksCorruptedDisplayText(displayName))
            {
                displayName = VanProviderIds.GetDisplayName(providerId);
            }

            byId[providerId] = new VanProviderOptionSnapshot(
                providerId,
                InputSecurity.NormalizePlainText(displayName, MaxNameLength, false),
                option.IsEnabled,
                InputSecurity.NormalizePlainText(hasDefault ? defaultOption!.Memo : option.Memo, MaxDetailLength, true));
        }

        return byId.Values.ToList();
    }

    /// <summary>
    /// Flags text containing "??", the Unicode replacement character, or any character from a fixed
    /// set.
    /// </summary>
    private static bool LooksCorruptedDisplayText(string value)
    {
        return value.Contains("??", StringComparison.Ordinal) ||
            value.Contains('�') ||
            value.Contains('移') ||
            value.Contains('寃') ||
            value.Contains('湲') ||
            value.Contains('吏') ||
            value.Contains('쒓');
    }

    private static string NormalizeTimestamp(string? value)
    {
        return ParseTimestamp(value).ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// RoundtripKind keeps the offset or 'Z' information. A Local result, such as one produced by a
    /// "+09:00" suffix, is converted to UTC, and a value with no zone is taken to be UTC as
    /// written. Unparseable or null input returns the current UTC time.
    /// </summary>
    private static DateTime ParseTimestamp(string? value)
    {
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
        {
            return parsed.Kind switch
            {
                DateTimeKind.Utc => parsed,
                DateTimeKind.Local => parsed.ToUniversalTime(),
                _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
            };
        }

        return DateTime.UtcNow;
    }

    /// <summary>
    /// Alternatives are tried in the order listed, so the longer labels win over their shorter
    /// prefixes. After the label, any non-letter, non-digit characters are skipped, and then a code
    /// of at least two ASCII letters or digits is captured.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NiceAppPosCardCodeLabelPattern = new(
        "(?:발급사코드|매입사코드|issuerCd|acquirerCd|발급사|매입사|issuer|acquirer)[^\\p{L}\\p{N}]*(?<code>[A-Za-z0-9]{2,})",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}
