/*
 * Wraps synchronous HTTP calls to the server for mobile-owner actions (product order status,
 * remote control, IoT devices, seat power, seat settlement details), guest remote links, kiosk and
 * counter heartbeats, field logs, remote-support identity, kiosk error reports, seat settlement
 * details, cash vault data and kiosk runtime status. Each method builds its request inside a
 * lambda passed to Send, often with its own timeout, and blocks on the async read with
 * GetAwaiter().GetResult(). Most methods throw on a non-success status, then deserialize with the
 * shared SerializerOptions and substitute a fallback object when the body deserializes to null.
 * Mobile-owner calls carry the device token in the X-PcCafe-Mobile-Owner-Token header, sent as an
 * empty string when null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Globalization;
using System.Linq;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    /// <summary>
    /// Throws on a non-success status or a null body, so the caller gets either a real server
    /// snapshot or an exception, never a placeholder.
    /// </summary>
    public MobileOwnerProductOrderItem UpdateMobileOwnerProductOrderStatus(string orderId, string deviceToken, MobileOwnerProductOrderStatusUpdateRequest request)
    {
        // A null orderId becomes an empty segment, and escaping keeps the ID inside one path
        // segment, e.g. "A/1" is sent as "A%2F1".
        var encodedOrderId = Uri.EscapeDataString(orderId ?? string.Empty);
        using var response = Send(client =>
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, $"api/mobile-owner/product-orders/{encodedOrderId}/status");
            message.Headers.TryAddWithoutValidation("X-PcCafe-Mobile-Owner-Token", deviceToken ?? string.Empty);
            message.Content = JsonContent.Create(request, options: SerializerOptions);
            return client.Send(message);
        }, requestTimeout: TimeSpan.FromSeconds(8));
        response.EnsureSuccessStatusCode();
        // Deserialization happens before cache invalidation, so an empty or failed response leaves
        // the product order history cache untouched.
        var snapshot = response.Content.ReadFromJsonAsync<MobileOwnerProductOrderItem>(SerializerOptions).GetAwaiter().GetResult();
        if (snapshot is null)
        {
            throw new InvalidOperationException("모바일 상품주문 상태 변경 응답이 비어 있습니다.");
        }

        // Runs only after a non-null snapshot, so the next history load cannot miss the status
        // change that just succeeded.
        InvalidateProductOrderHistoryCache();
        return snapshot;
    }

    /// <summary>
    /// Uses a 95-second timeout, the same as the Moonlight start, far above the other calls in this
    /// class.
    /// </summary>
    public MobileOwnerRemoteControlSessionSnapshot StartMobileOwnerRustDeskRemoteControl(string pcNumber, string deviceToken)
    {
        var encodedPcNumber = Uri.EscapeDataString(pcNumber ?? string.Empty);
        using var response = Send(client =>
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, $"api/mobile-owner/seats/{encodedPcNumber}/remote-control/rustdesk");
            message.Headers.TryAddWithoutValidation("X-PcCafe-Mobile-Owner-Token", deviceToken ?? string.Empty);
            return client.Send(message);
        }, requestTimeout: TimeSpan.FromSeconds(95));
        response.EnsureSuccessStatusCode();
        // A null body yields a failed snapshot with status "empty-response", echoing the raw
        // (untrimmed) pcNumber and leaving the remaining string fields empty.
        return response.Content.ReadFromJsonAsync<MobileOwnerRemoteControlSessionSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MobileOwnerRemoteControlSessionSnapshot(
                false,
                "empty-response",
                "모바일 원격제어 응답이 비어 있습니다.",
                pcNumber ?? string.Empty,
                "rustdesk",
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty);
    }

    /// <summary>
    /// Never calls EnsureSuccessStatusCode: HTTP errors, malformed bodies and empty bodies are all
    /// turned into a result object instead of an exception.
    /// </summary>
    public GuestRemoteSessionCreateResult CreateGuestRemoteLockLink(GuestRemoteLockLinkRequest request)
    {
        using var response = Send(client =>
        {
            return client.PostAsJsonAsync("api/guest-remote/lock-link", request, SerializerOptions).GetAwaiter().GetResult();
        }, requestTimeout: TimeSpan.FromSeconds(15));
        // The body is read as text first so the same text can be parsed and also folded into an
        // error message when the status is not a success.
        var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        GuestRemoteSessionCreateResult? result = null;
        if (!string.IsNullOrWhiteSpace(responseText))
        {
            try
            {
                // A JSON literal null deserializes without error and leaves result null, which is
                // handled by the final branch.
                result = JsonSerializer.Deserialize<GuestRemoteSessionCreateResult>(responseText, SerializerOptions);
            }
            catch (JsonException)
            {
                // Malformed JSON with a success status returns "invalid-response"; with an error
                // status it falls through, so the HTTP error branch reports it with the raw text.
                if (response.IsSuccessStatusCode)
                {
                    return new GuestRemoteSessionCreateResult(
                        false,
                        "invalid-response",
                        "DB server returned an invalid guest remote link response.",
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty);
                }
            }
        }

        // A success status with a parsed body is returned as-is, including one whose Success flag
        // is false.
        if (response.IsSuccessStatusCode && result is not null)
        {
            return result;
        }

        // On an error status, a body that carries a status, a message or a true Success flag is
        // passed through, so server-supplied detail wins over the generic HTTP message, e.g. a 409
        // with {"status":"seat-busy"} is returned unchanged.
        if (result is not null && (!string.IsNullOrWhiteSpace(result.Status) || !string.IsNullOrWhiteSpace(result.Message) || result.Success))
        {
            return result;
        }

        if (!response.IsSuccessStatusCode)
        {
            // Example: a 502 with reason "Bad Gateway" gives the text "DB server returned HTTP 502
            // Bad Gateway for guest remote lock link." and the status "http-502".
            var statusError = string.IsNullOrWhiteSpace(response.ReasonPhrase)
                ? $"DB server returned HTTP {(int)response.StatusCode} for guest remote lock link."
                : $"DB server returned HTTP {(int)response.StatusCode} {response.ReasonPhrase} for guest remote lock link.";
            return new GuestRemoteSessionCreateResult(
                false,
                $"http-{(int)response.StatusCode}",
                CreateServerErrorMessage(statusError, responseText),
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty);
        }

        // Reached only with a success status whose body was blank or the literal null.
        return new GuestRemoteSessionCreateResult(
            false,
            "empty-response",
            "DB server returned an empty guest remote link response.",
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty);
    }

    /// <summary>
    /// Throws on non-success, unlike the lock-link call, and posts the prepare request as JSON.
    /// </summary>
    public GuestRemoteConnectResult StartGuestRemoteMoonlightRemoteControl(
        string pcNumber,
        GuestRemoteLocalPrepareRequest request)
    {
        var encodedPcNumber = Uri.EscapeDataString(pcNumber ?? string.Empty);
        using var response = Send(client =>
        {
            return client.PostAsJsonAsync(
                $"api/guest-remote/seats/{encodedPcNumber}/remote-control/moonlight",
                request,
                SerializerOptions).GetAwaiter().GetResult();
        }, requestTimeout: TimeSpan.FromSeconds(95));
        response.EnsureSuccessStatusCode();
        // A null body yields a failed "empty-response" result that echoes pcNumber; the remaining
        // fields get fixed defaults.
        return response.Content.ReadFromJsonAsync<GuestRemoteConnectResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new GuestRemoteConnectResult(
                false,
                "empty-response",
                "DB server returned an empty guest remote control response.",
                pcNumber ?? string.Empty,
                "sunshine-moonlight",
                string.Empty,
                0,
                "Desktop",
                "default",
                string.Empty,
                "",
                "",
                "",
                "",
                "",
                "");
    }

    /// <summary>
    /// The device ID is normalized once with a 128 limit, and that same value is used for the URL
    /// and the fallback result.
    /// </summary>
    public MobileOwnerIotDeviceControlResult ControlMobileOwnerIotDevice(
        string deviceId,
        string deviceToken,
        MobileOwnerIotDeviceControlRequest request)
    {
        var normalizedDeviceId = InputSecurity.NormalizeIdentifier(deviceId, 128);
        var encodedDeviceId = Uri.EscapeDataString(normalizedDeviceId);
        using var response = Send(client =>
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, $"api/mobile-owner/iot/devices/{encodedDeviceId}/control");
            message.Headers.TryAddWithoutValidation("X-PcCafe-Mobile-Owner-Token", deviceToken ?? string.Empty);
            message.Content = JsonContent.Create(request, options: SerializerOptions);
            return client.Send(message);
        }, requestTimeout: TimeSpan.FromSeconds(20));
        response.EnsureSuccessStatusCode();
        // The fallback reads request.Action, so request must not be null even when the server
        // answers with an empty body; its timestamp is UTC in round-trip "O" format.
        return response.Content.ReadFromJsonAsync<MobileOwnerIotDeviceControlResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MobileOwnerIotDeviceControlResult(
                false,
                normalizedDeviceId,
                request.Action,
                "모바일 IoT 제어 응답이 비어 있습니다.",
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                null);
    }

    public MobileOwnerSeatPowerCommandResult ExecuteMobileOwnerSeatPowerCommand(
        string pcNumber,
        string deviceToken,
        MobileOwnerSeatPowerCommandRequest request)
    {
        // The PC number is trimmed before escaping, so " 12 " is sent as "12" and echoed as "12"
        // in the fallback.
        var normalizedPcNumber = (pcNumber ?? string.Empty).Trim();
        var encodedPcNumber = Uri.EscapeDataString(normalizedPcNumber);
        using var response = Send(client =>
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, $"api/mobile-owner/seats/{encodedPcNumber}/power");
            message.Headers.TryAddWithoutValidation("X-PcCafe-Mobile-Owner-Token", deviceToken ?? string.Empty);
            message.Content = JsonContent.Create(request, options: SerializerOptions);
            return client.Send(message);
        }, requestTimeout: TimeSpan.FromSeconds(12));
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<MobileOwnerSeatPowerCommandResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MobileOwnerSeatPowerCommandResult(
                false,
                normalizedPcNumber,
                request.Action,
                "모바일 좌석 전원 명령 응답이 비어 있습니다.",
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A GET request with only the token header and no body; a null body yields a failed result
    /// with an empty item array.
    /// </summary>
    public MobileOwnerSeatSettlementDetailResult LoadMobileOwnerSeatSettlementDetails(string pcNumber, string deviceToken)
    {
        var normalizedPcNumber = (pcNumber ?? string.Empty).Trim();
        var encodedPcNumber = Uri.EscapeDataString(normalizedPcNumber);
        using var response = Send(client =>
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, $"api/mobile-owner/seats/{encodedPcNumber}/settlement-details");
            message.Headers.TryAddWithoutValidation("X-PcCafe-Mobile-Owner-Token", deviceToken ?? string.Empty);
            return client.Send(message);
        }, requestTimeout: TimeSpan.FromSeconds(12));
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<MobileOwnerSeatSettlementDetailResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MobileOwnerSeatSettlementDetailResult(
                false,
                normalizedPcNumber,
                "모바일 좌석 정산세부내역 응답이 비어 있습니다.",
                Array.Empty<MobileOwnerSeatSettlementDetailItem>());
    }

    /// <summary>
    /// No requestTimeout is passed, so Send's default applies; a null body falls back to a snapshot
    /// built from the submitted request.
    /// </summary>
    public KioskRuntimeHeartbeatSnapshot SubmitKioskHeartbeat(KioskRuntimeHeartbeatRequest request)
    {
        using var response = Send(client =>
        {
            return client.PostAsJsonAsync("api/kiosk-heartbeat", request, SerializerOptions).GetAwaiter().GetResult();
        });
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<KioskRuntimeHeartbeatSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? KioskRuntimeHeartbeatSnapshot.FromRequest(request);
    }

    /// <summary>
    /// Posts the result and checks only the status; no body is read. Alternate endpoints are turned
    /// off, with a 6-second timeout.
    /// </summary>
    public void SubmitFieldLogResult(FieldLogResult result)
    {
        using var response = Send(client =>
        {
            return client.PostAsJsonAsync("api/field-logs/result", result, SerializerOptions).GetAwaiter().GetResult();
        }, requestTimeout: TimeSpan.FromSeconds(6), allowAlternateEndpoints: false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns null rather than throwing for any 2xx other than 200 (e.g. 204), for a declared
    /// zero-length body, for a JSON null and for malformed JSON; non-success statuses still throw.
    /// </summary>
    public CounterRuntimeHeartbeatResponse? SubmitCounterHeartbeat(CounterRuntimeHeartbeatRequest request)
    {
        using var response = Send(client =>
        {
            return client.PostAsJsonAsync("api/counter-heartbeat", request, SerializerOptions).GetAwaiter().GetResult();
        }, requestTimeout: TimeSpan.FromSeconds(5), allowAlternateEndpoints: false);
        response.EnsureSuccessStatusCode();
        // ContentLength is null when the length is not declared (e.g. chunked), so such bodies
        // still go to the parser.
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength == 0)
        {
            return null;
        }

        try
        {
            return response.Content.ReadFromJsonAsync<CounterRuntimeHeartbeatResponse>(SerializerOptions).GetAwaiter().GetResult();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public RemoteSupportIdentitySnapshot? LoadRemoteSupportIdentity(string appId, string machineName)
    {
        using var response = Send(client =>
        {
            // The anonymous object's property names go through SerializerOptions, so their JSON
            // casing follows its naming policy.
            return client.PostAsJsonAsync("api/remote-support/identity", new
            {
                appId,
                machineName
            }, SerializerOptions).GetAwaiter().GetResult();
        }, requestTimeout: TimeSpan.FromSeconds(5), allowAlternateEndpoints: false);
        // 403, 404 and 405 are read as "no identity available" and return null before the status
        // check; any other error status throws.
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        // A JSON null body also returns null, so callers must handle null for both cases.
        return response.Content.ReadFromJsonAsync<RemoteSupportIdentitySnapshot>(SerializerOptions).GetAwaiter().GetResult();
    }

    public CentralCriticalErrorReportResult ReportKioskCriticalError(CentralCriticalErrorReportRequest request)
    {
        using var response = Send(client =>
        {
            return client.PostAsJsonAsync("api/kiosk-critical-errors", request, SerializerOptions).GetAwaiter().GetResult();
        }, requestTimeout: TimeSpan.FromSeconds(10));
        response.EnsureSuccessStatusCode();
        // A null body becomes a result with both flags false and a UTC round-trip timestamp.
        return response.Content.ReadFromJsonAsync<CentralCriticalErrorReportResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralCriticalErrorReportResult(false, false, "The local server did not return a kiosk error report result.", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Loads the full list with the default timeout; each item passes through
    /// SeatSettlementDetailDefaults.Normalize, and a null body gives an empty list.
    /// </summary>
    public IReadOnlyList<SeatSettlementDetailSnapshot> LoadSeatSettlementDetails()
    {
        using var response = Send(client =>
        {
            return client.GetAsync("api/seat-settlement-details").GetAwaiter().GetResult();
        });
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<SeatSettlementDetailSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
            ?.Select(SeatSettlementDetailDefaults.Normalize)
            .ToList()
            ?? new List<SeatSettlementDetailSnapshot>();
    }

    /// <summary>
    /// Sends the request unchanged; the clamping below applies only to the fallback's echoed
    /// paging.
    /// </summary>
    public SeatSettlementDetailQueryResult QuerySeatSettlementDetails(SeatSettlementDetailQueryRequest request)
    {
        using var response = Send(client =>
        {
            return client.PostAsJsonAsync("api/seat-settlement-details/query", request, SerializerOptions).GetAwaiter().GetResult();
        });
        response.EnsureSuccessStatusCode();
        // Fallback paging example: Page 0 is echoed as 1, PageSize 500 as 200, and PageSize 5 as
        // 20.
        return response.Content.ReadFromJsonAsync<SeatSettlementDetailQueryResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new SeatSettlementDetailQueryResult(
                Array.Empty<SeatSettlementDetailSnapshot>(),
                0,
                Math.Max(1, request.Page),
                Math.Clamp(request.PageSize, 20, 200),
                null);
    }

    /// <summary>
    /// The URL uses the escaped but untrimmed memberId, while the fallback reports the trimmed ID
    /// with zeroed totals.
    /// </summary>
    public SeatSettlementMemberUsageSummarySnapshot LoadSeatSettlementMemberUsageSummary(string memberId)
    {
        var encodedMemberId = Uri.EscapeDataString(memberId ?? string.Empty);
        using var response = Send(client =>
        {
            return client.GetAsync($"api/seat-settlement-details/member-summary/{encodedMemberId}").GetAwaiter().GetResult();
        });
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<SeatSettlementMemberUsageSummarySnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new SeatSettlementMemberUsageSummarySnapshot((memberId ?? string.Empty).Trim(), 0, 0, 0);
    }

    /// <summary>
    /// Expects a bare JSON boolean; a non-success status throws instead of returning false.
    /// </summary>
    public bool SeatSettlementDetailExists(string settlementId)
    {
        var encodedSettlementId = Uri.EscapeDataString(settlementId ?? string.Empty);
        using var response = Send(client =>
        {
            return client.GetAsync($"api/seat-settlement-details/exists/{encodedSettlementId}").GetAwaiter().GetResult();
        });
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<bool>(SerializerOptions).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Fetches every entry with no paging; a null body gives an empty list.
    /// </summary>
    public IReadOnlyList<CashVaultEntrySnapshot> LoadCashVaultEntries()
    {
        using var response = Send(client =>
        {
            return client.GetAsync("api/cash-vault/entries").GetAwaiter().GetResult();
        });
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<CashVaultEntrySnapshot>>(SerializerOptions).GetAwaiter().GetResult()
            ?? new List<CashVaultEntrySnapshot>();
    }

    /// <summary>
    /// The fallback echoes the requested page and page size clamped the same way as the seat
    /// settlement query, with zero counts.
    /// </summary>
    public CashVaultEntryQueryResult QueryCashVaultEntries(CashVaultEntryQueryRequest request)
    {
        using var response = Send(client =>
        {
            return client.PostAsJsonAsync("api/cash-vault/entries/query", request, SerializerOptions).GetAwaiter().GetResult();
        });
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CashVaultEntryQueryResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CashVaultEntryQueryResult(Array.Empty<CashVaultEntrySnapshot>(), 0, Math.Max(1, request.Page), Math.Clamp(request.PageSize, 20, 200), 0, 0);
    }

    /// <summary>
    /// A null body yields a zero balance with the flag false and empty strings.
    /// </summary>
    public CashVaultCurrentBalanceSnapshot LoadCashVaultCurrentBalance()
    {
        using var response = Send(client =>
        {
            return client.GetAsync("api/cash-vault/current-balance").GetAwaiter().GetResult();
        });
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CashVaultCurrentBalanceSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CashVaultCurrentBalanceSnapshot(0, false, string.Empty, string.Empty, string.Empty, 0, 0, 0);
    }

    public IReadOnlyList<CashVaultShiftSnapshot> LoadCashVaultShiftSnapshots()
    {
        using var response = Send(client =>
        {
            return client.GetAsync("api/cash-vault/shifts").GetAwaiter().GetResult();
        });
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<CashVaultShiftSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
            ?? new List<CashVaultShiftSnapshot>();
    }

    /// <summary>
    /// Returns null without any request when the normalized shift ID is blank, and returns null on
    /// 404; other error statuses throw.
    /// </summary>
    public CashVaultShiftDetailSnapshot? LoadCashVaultShiftDetail(string shiftId)
    {
        // The limit comes from MaxSeatShortTextLength, and the normalized value is escaped again
        // before it goes into the path.
        var normalizedShiftId = InputSecurity.NormalizeIdentifier(shiftId, MaxSeatShortTextLength);
        if (string.IsNullOrWhiteSpace(normalizedShiftId))
        {
            return null;
        }

        using var response = Send(client =>
        {
            return client.GetAsync($"api/cash-vault/shifts/{Uri.EscapeDataString(normalizedShiftId)}/detail")
                .GetAwaiter()
                .GetResult();
        });

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        // A JSON null body also yields null, the same as a missing shift.
        return response.Content.ReadFromJsonAsync<CashVaultShiftDetailSnapshot>(SerializerOptions).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Posts with no content, so the server gets no request body; a null response becomes a result
    /// with both counts zero.
    /// </summary>
    public CashVaultShiftCashFlowRecalculationResult RecalculateCashVaultShiftCashFlows()
    {
        using var response = Send(client =>
        {
            return client.PostAsync("api/cash-vault/shifts/recalculate-cash-flows", null).GetAwaiter().GetResult();
        });
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CashVaultShiftCashFlowRecalculationResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CashVaultShiftCashFlowRecalculationResult(0, 0);
    }

    /// <summary>
    /// Uses the default timeout, and a null body gives an empty list.
    /// </summary>
    public IReadOnlyList<KioskRuntimeStatusSnapshot> LoadKioskRuntimeStatuses()
    {
        using var response = Send(client =>
        {
            return client.GetAsync("api/kiosk-runtime-status").GetAwaiter().GetResult();
        });
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<KioskRuntimeStatusSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
            ?? new List<KioskRuntimeStatusSnapshot>();
    }
}
