/*
 * Supplies the default paid-printer settings, clamps and cleans settings and log entries into
 * fixed ranges, and computes billable pages and charges from them. The calculation, notice and
 * printer-matching methods first pass their settings through Normalize, so a null snapshot behaves
 * like CreateDefaultSettings. Caution notices are stored as strings where an optional '|' splits a
 * title from its detail, and ResolveNoticeTexts turns them into numbered notice objects. Log
 * entries follow a loop-free pair: CreateLog stamps a fresh id and UTC time and then calls
 * NormalizeLog, while NormalizeLog given null builds a placeholder request through CreateLog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElbeDex
{
    /// <summary>
    /// 유료 프린터 설정의 기본값, 정규화, 요금 계산을 담당한다.
    /// </summary>
    public static class PaidPrinterDefaults
    {
        /// <summary>
        /// Upper bounds shared by the validity checks and the clamping below, so IsValid* and
        /// Normalize* always agree on the same inclusive range starting at 1.
        /// </summary>
        public const int MaxBillablePageCount = 300;
        public const int MaxBillableCopyCount = 99;
        private const int MaxPrinterNameLength = 160;
        private const int MaxDocumentNameLength = 240;
        private const int MaxNameLength = 120;
        private const int MaxMessageLength = 500;
        private const int MaxPrinterNameMatchPatterns = 40;
        private const int MaxNoticeTitleLength = 60;
        private const int MaxNoticeMessageLength = 500;
        private const int MaxCautionNoticeLength = 300;
        private const int MaxPrintCautionNotices = 10;

        public static PaidPrinterSettingsSnapshot CreateDefaultSettings()
        {
            // Normalize returns this snapshot for null settings, so editing these positional
            // values changes pricing and notices wherever callers pass no settings.
            return new PaidPrinterSettingsSnapshot(
                false,
                "",
                100,
                0,
                true,
                true,
                true,
                true,
                true,
                true,
                null,
                false,
                "인쇄 전 확인",
                "프린터 인쇄가 완료되면 환불이 불가합니다. 결제 전 인쇄 설정과 미리보기로 인쇄물을 반드시 확인해 주세요.",
                "프린터 인쇄시 주의사항",
                null,
                "인쇄 비용만큼 보유시간에서 자동 차감됩니다.",
                "입금 후 인쇄하기를 누르면 계좌이체로 충전하기 창에서 입금 정보를 확인할 수 있습니다.",
                "카운터에서 결제 해주시면 프린트가 진행됩니다.",
                "카운터에서 현금 선결제 후 승인됩니다.");
        }

        public static bool IsValidPrintPageCount(int pageCount)
        {
            // Inclusive range: 1 and 300 are valid, while 0 and 301 are not.
            return pageCount >= 1 && pageCount <= MaxBillablePageCount;
        }

        public static bool IsValidPrintCopyCount(int copyCount)
        {
            return copyCount >= 1 && copyCount <= MaxBillableCopyCount;
        }

        public static int NormalizePrintPageCount(int pageCount)
        {
            // Out-of-range input is pulled to the nearest bound instead of being rejected, for
            // example 0 becomes 1 and 500 becomes 300.
            return Math.Clamp(pageCount, 1, MaxBillablePageCount);
        }

        public static int NormalizePrintCopyCount(int copyCount)
        {
            return Math.Clamp(copyCount, 1, MaxBillableCopyCount);
        }

        /// <summary>
        /// 양면 인쇄를 한 장으로 세도록 설정되어 있으면 페이지 수를 절반(올림)으로 계산한다.
        /// </summary>
        public static int CalculateBillablePageCount(PaidPrinterSettingsSnapshot settings, int pageCount, bool isDuplex)
        {
            int pages = NormalizePrintPageCount(pageCount);
            // Halving applies only when the setting and the duplex flag are both true, and the
            // page count is clamped first in either case.
            if (!Normalize(settings).CountDuplexAsSingleSheet || !isDuplex)
            {
                return pages;
            }
            // Integer division of pages plus one rounds up, so 5 pages bill as 3 sheets and 4
            // pages as 2.
            return (pages + 1) / 2;
        }

        public static int CalculatePrintAmount(PaidPrinterSettingsSnapshot settings, int pageCount, int copyCount)
        {
            PaidPrinterSettingsSnapshot normalized = Normalize(settings);
            // The product is built in long because the clamped worst case, 100000 × 300 × 99 =
            // 2,970,000,000, exceeds int.MaxValue. The raw page count is used here, not the
            // duplex-adjusted count, so callers must pass whichever count they intend to bill.
            long amount = (long)Math.Max(0, normalized.PricePerPage) * NormalizePrintPageCount(pageCount) * NormalizePrintCopyCount(copyCount);
            long minimum = Math.Max(0, normalized.MinimumChargeAmount);
            // The minimum charge wins over a smaller amount, for example 100 per page × 5 pages ×
            // 2 copies = 1000 becomes 1500 if the minimum is 1500, and the result is then capped
            // at int.MaxValue before the cast.
            return (int)Math.Min(int.MaxValue, Math.Max(minimum, amount));
        }

        public static PaidPrinterSettingsSnapshot Normalize(PaidPrinterSettingsSnapshot settings)
        {
            if (settings is null)
            {
                return CreateDefaultSettings();
            }

            // The `with` copy keeps every property not listed here unchanged, and
            // PausePrintJobWhileWaiting is forced to true whatever the input held.
            return settings with
            {
                PrinterName = InputSecurity.NormalizePlainText(settings.PrinterName, MaxPrinterNameLength, false),
                PrinterNameMatchPatterns = NormalizePrinterNameMatchPatterns(settings.PrinterNameMatchPatterns),
                PricePerPage = Math.Clamp(settings.PricePerPage, 0, 100000),
                MinimumChargeAmount = Math.Clamp(settings.MinimumChargeAmount, 0, 1000000),
                PausePrintJobWhileWaiting = true,
                PrePrintNoticeTitle = NormalizeNoticeLine(settings.PrePrintNoticeTitle, MaxNoticeTitleLength),
                PrePrintNoticeMessage = NormalizeNoticeLine(settings.PrePrintNoticeMessage, MaxNoticeMessageLength),
                PrintCautionTitle = NormalizeNoticeLine(settings.PrintCautionTitle, MaxNoticeTitleLength),
                PrintCautionNotices = NormalizePrintCautionNotices(settings.PrintCautionNotices),
                TimePaymentDescription = NormalizeNoticeLine(settings.TimePaymentDescription, MaxNoticeMessageLength),
                BankTransferDescription = NormalizeNoticeLine(settings.BankTransferDescription, MaxNoticeMessageLength),
                CardPaymentDescription = NormalizeNoticeLine(settings.CardPaymentDescription, MaxNoticeMessageLength),
                CashPaymentDescription = NormalizeNoticeLine(settings.CashPaymentDescription, MaxNoticeMessageLength)
            };
        }

        private static string NormalizeNoticeLine(string value, int maxLength)
        {
            return InputSecurity.NormalizePlainText(value, maxLength, false);
        }

        public static IReadOnlyList<string> NormalizePrintCautionNotices(IEnumerable<string> notices)
        {
            // Null is kept as null rather than turned into an empty list, because
            // ResolveNoticeTexts substitutes the default notices only for null, so an empty list
            // means no notices at all.
            if (notices == null)
            {
                return null;
            }

            // Blank entries are dropped before Take, so they do not use up any of the 10 allowed
            // slots.
            return notices
                .Select(notice => NormalizeNoticeLine(notice, MaxCautionNoticeLength))
                .Where(HasCautionBodyText)
                .Take(MaxPrintCautionNotices)
                .ToList();
        }

        /// <summary>
        /// "본문|부가설명" 형식에서 본문 부분이 비어 있지 않은지 확인한다.
        /// </summary>
        private static bool HasCautionBodyText(string notice)
        {
            // Only the part before the first '|' must have text, so "|detail" is rejected while
            // "title|" is kept.
            int separator = notice.IndexOf('|');
            return !string.IsNullOrWhiteSpace(separator < 0 ? notice : notice.Substring(0, separator));
        }

        public static PaidPrinterNoticeTexts ResolveNoticeTexts(PaidPrinterSettingsSnapshot settings)
        {
            PaidPrinterSettingsSnapshot normalized = Normalize(settings);
            // Defaults are used only when no list was stored; a stored empty list yields no
            // caution notices.
            IReadOnlyList<string> sourceNotices = normalized.PrintCautionNotices ?? PaidPrinterNoticeDefaults.CreateDefaultPrintCautionNotices();

            var notices = new List<PaidPrinterCautionNotice>();
            foreach (string line in sourceNotices)
            {
                // Splitting into at most two parts lets the detail keep further separators, so
                // "A|B|C" gives title "A" and detail "B|C".
                string[] parts = (line ?? string.Empty).Split('|', 2, StringSplitOptions.None);
                string title = parts[0].Trim();
                if (title.Length == 0)
                {
                    continue;
                }
                string detail = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                // Numbers are 1-based and counted over kept notices only, so a skipped blank line
                // leaves no gap in the numbering.
                notices.Add(new PaidPrinterCautionNotice(notices.Count + 1, title, detail));
            }

            // Only the two titles fall back to fixed text when blank; the message and payment
            // descriptions are passed on even if empty.
            return new PaidPrinterNoticeTexts(
                FallbackWhenBlank(normalized.PrePrintNoticeTitle, "인쇄 전 확인"),
                normalized.PrePrintNoticeMessage,
                FallbackWhenBlank(normalized.PrintCautionTitle, "프린터 인쇄시 주의사항"),
                notices,
                normalized.TimePaymentDescription,
                normalized.BankTransferDescription,
                normalized.CardPaymentDescription,
                normalized.CashPaymentDescription);
        }

        private static string FallbackWhenBlank(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        public static IReadOnlyList<string> NormalizePrinterNameMatchPatterns(IEnumerable<string> patterns)
        {
            // Null becomes an empty list, duplicates differing only in case keep the first
            // occurrence, and the 40-entry limit is applied after de-duplication.
            return (patterns ?? Array.Empty<string>())
                .Select(pattern => InputSecurity.NormalizePlainText(pattern, MaxPrinterNameLength, false))
                .Where(pattern => !string.IsNullOrWhiteSpace(pattern))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxPrinterNameMatchPatterns)
                .ToList();
        }

        public static bool IsPrinterNameMatch(PaidPrinterSettingsSnapshot settings, string printerName)
        {
            PaidPrinterSettingsSnapshot normalized = Normalize(settings);
            string name = InputSecurity.NormalizePlainText(printerName, MaxPrinterNameLength, false);
            // A blank name never matches, even when a pattern made only of '*' would match any
            // name.
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            // An exact case-insensitive match on the configured name is tried before any pattern.
            if (!string.IsNullOrWhiteSpace(normalized.PrinterName) &&
                string.Equals(normalized.PrinterName, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            foreach (string pattern in normalized.PrinterNameMatchPatterns ?? Array.Empty<string>())
            {
                if (IsPrinterNamePatternMatch(name, pattern))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// '*' 가 들어간 패턴은 조각들이 순서대로 포함되는지, 아니면 단순 포함 여부로 비교한다.
        /// </summary>
        private static bool IsPrinterNamePatternMatch(string printerName, string pattern)
        {
            string trimmed = pattern.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return false;
            }

            if (trimmed.Contains('*', StringComparison.Ordinal))
            {
                // Empty pieces are removed, so "HP**Laser" yields the pieces "HP" and "Laser".
                string[] pieces = trimmed.Split('*', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (pieces.Length == 0)
                {
                    // A pattern made only of '*' characters has no pieces and matches any
                    // non-blank name.
                    return true;
                }

                int position = 0;
                foreach (string piece in pieces)
                {
                    // Pieces are found in order and are not anchored to the start or end, so
                    // "HP*Pro" matches "My HP LaserPro 2".
                    int found = printerName.IndexOf(piece, position, StringComparison.OrdinalIgnoreCase);
                    if (found < 0)
                    {
                        return false;
                    }
                    // The search resumes after the found piece, so pieces cannot overlap: "HP*HP"
                    // needs two separate occurrences of "HP".
                    position = found + piece.Length;
                }
                return true;
            }

            // Without '*', a pattern matches anywhere inside the name, ignoring case.
            return printerName.Contains(trimmed, StringComparison.OrdinalIgnoreCase);
        }

        public static PaidPrinterLogEntrySnapshot NormalizeLog(PaidPrinterLogEntrySnapshot log)
        {
            if (log is null)
            {
                // A null log becomes a placeholder entry of kind "request" with zero counts, and
                // CreateLog gives it a new id and the current time.
                return CreateLog(new PaidPrinterLogAppendRequest(
                    "request", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                    0, 0, 0, string.Empty, string.Empty));
            }

            // LogId is given a fresh GUID as its fallback. Page and copy counts allow 0 and ranges
            // far wider than the billable limits, so logs can record counts that billing would
            // clamp.
            return log with
            {
                LogId = InputSecurity.NormalizeIdentifier(log.LogId, 80, Guid.NewGuid().ToString("N")),
                CreatedAtUtc = NormalizeTimestamp(log.CreatedAtUtc),
                Kind = PaidPrinterLogKinds.Normalize(log.Kind),
                OrderId = InputSecurity.NormalizeIdentifier(log.OrderId, 80, ""),
                PcNumber = InputSecurity.NormalizeIdentifier(log.PcNumber, 80, ""),
                MemberId = InputSecurity.NormalizeMemberIdentifier(log.MemberId, 100, ""),
                CustomerName = InputSecurity.NormalizePlainText(log.CustomerName, MaxNameLength, false),
                PrinterName = InputSecurity.NormalizePlainText(log.PrinterName, MaxPrinterNameLength, false),
                DocumentName = InputSecurity.NormalizePlainText(log.DocumentName, MaxDocumentNameLength, false),
                PageCount = Math.Clamp(log.PageCount, 0, 10000),
                CopyCount = Math.Clamp(log.CopyCount, 0, 1000),
                TotalAmount = Math.Max(0, log.TotalAmount),
                PaymentMethod = PaidPrinterPaymentMethods.Normalize(log.PaymentMethod),
                Message = InputSecurity.NormalizePlainText(log.Message, MaxMessageLength, true)
            };
        }

        public static PaidPrinterLogEntrySnapshot CreateLog(PaidPrinterLogAppendRequest request)
        {
            // Even the freshly generated timestamp passes through NormalizeTimestamp via
            // NormalizeLog, so every stored entry gets the same round-trip UTC format.
            return NormalizeLog(new PaidPrinterLogEntrySnapshot(
                Guid.NewGuid().ToString("N"),
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                request.Kind,
                request.OrderId,
                request.PcNumber,
                request.MemberId,
                request.CustomerName,
                request.PrinterName,
                request.DocumentName,
                request.PageCount,
                request.CopyCount,
                request.TotalAmount,
                request.PaymentMethod,
                request.Message));
        }

        private static string NormalizeTimestamp(string value)
        {
            // An unparseable or missing timestamp is replaced with the current time, so a
            // normalized log never carries an empty time.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
            {
                return DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            }
            // A parsed value with unspecified kind is treated as local time by ToUniversalTime
            // before conversion.
            return parsed.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }
    }
}
