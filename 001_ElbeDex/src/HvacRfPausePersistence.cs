/*
 * Writes a pause-until time onto one profile's RF remote widgets in a layout snapshot's overlay
 * JSON, then reloads the snapshot to confirm it. SaveAsync checks the send guard, validates the
 * request, loads, patches a copy through TryPatch, checks the guard again, saves, reloads and
 * compares with Verify. Each load and save gets its own timeout linked to the caller's token.
 * After a save attempt, any failure triggers one recovery reload, so a write that landed is still
 * reported Ok.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed record HvacRfPauseRequest(string ProfileId, string PausedUntilUtc, string? WidgetId = null);
public sealed record HvacRfPauseResult(HvacApplyOutcome Outcome, string Code, IReadOnlyList<HvacRfWidgetInfo>? SavedWidgets = null);
public static class HvacRfPausePersistence
{
    public const string NoWidgets = "rf.pause-no-widgets"; public const string Failed = "rf.pause-failed"; public const string Unconfirmed = "rf.pause-unconfirmed"; public const string AccessDenied = "rf.pause-access-denied"; public const string Invalid = "rf.pause-invalid";
    public static async Task<HvacRfPauseResult> SaveAsync(HvacRfPauseRequest request, Func<CancellationToken, Task<CounterBoardLayoutSnapshot>> load, Func<CounterBoardLayoutSnapshot, CancellationToken, Task<bool>> save, Func<bool> canSend, Action<CounterBoardLayoutSnapshot>? applied, CancellationToken ct, TimeSpan? operationTimeout = null)
    {
        // A zero or negative timeout throws here, before the try block, so callers get the
        // exception rather than a Failed result; null means fifteen seconds.
        CounterBoardLayoutSnapshot candidate; bool sent = false; var timeout = operationTimeout ?? TimeSpan.FromSeconds(15); if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(operationTimeout));
        try
        {
            if (!Allowed(canSend)) return new(HvacApplyOutcome.Skipped, AccessDenied);
            if (!Valid(request)) return new(HvacApplyOutcome.Failed, Invalid);
            // NoWidgets also covers unparsable JSON, an unconfigured board, and blank or duplicate
            // widget ids, because TryPatch reports each of these as false.
            if (!TryPatch(await Timed(load, timeout, ct).ConfigureAwait(true), request, out candidate)) return new(HvacApplyOutcome.Failed, NoWidgets);
            // The guard is checked again after loading; sent is set before saving so that any
            // later exception, even one thrown by save, leads to the recovery reload.
            ct.ThrowIfCancellationRequested(); if (!Allowed(canSend)) return new(HvacApplyOutcome.Skipped, AccessDenied); sent = true;
            if (!await Timed(t => save(candidate, t), timeout, ct).ConfigureAwait(true)) return new(HvacApplyOutcome.Failed, Failed);
            var confirmed = await Timed(load, timeout, ct).ConfigureAwait(true); ct.ThrowIfCancellationRequested();
            if (Verify(confirmed, request)) return Success(confirmed, request, applied);
            return new(HvacApplyOutcome.Failed, Unconfirmed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            // Caller cancellation propagates, but a timeout lands here as an ordinary failure;
            // after a save attempt, one reload decides whether the change took effect, and its own
            // errors are ignored.
            if (sent) try { var latest = await Timed(load, timeout, ct).ConfigureAwait(true); ct.ThrowIfCancellationRequested(); if (Verify(latest, request)) return Success(latest, request, applied); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch (Exception) { }
            return new(HvacApplyOutcome.Failed, sent ? Unconfirmed : Failed);
        }
    }
    public static bool TryPatch(CounterBoardLayoutSnapshot latest, HvacRfPauseRequest request, out CounterBoardLayoutSnapshot candidate)
    {
        candidate = latest;
        if (!Valid(request) || !TryRead(latest, request, out var root, out var widgets)) return false;
        foreach (var widget in widgets)
        {
            // Parsed JsonObject keys are case-sensitive, so an existing property in another casing
            // is reused rather than adding a second, differently cased copy.
            var key = widget.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, "RfRemoteAutomationPausedUntilUtc", StringComparison.OrdinalIgnoreCase)) ?? "RfRemoteAutomationPausedUntilUtc";
            widget[key] = request.PausedUntilUtc;
        }
        // The widgets are nodes inside root, so editing them changed root; latest stays untouched
        // because with copies the record.
        candidate = latest with { LayoutOverlayJson = root.ToJsonString() };
        return true;
    }
    /// <summary>
    /// Times compare as instants, so 10:00+01:00 matches 09:00Z, and a blank stored value matches
    /// only a blank request.
    /// </summary>
    public static bool Verify(CounterBoardLayoutSnapshot board, HvacRfPauseRequest request) => TryRead(board, request, out _, out var widgets) && widgets.All(w => SameTime(Text(w, "RfRemoteAutomationPausedUntilUtc"), request.PausedUntilUtc));
    private static HvacRfPauseResult Success(CounterBoardLayoutSnapshot board, HvacRfPauseRequest request, Action<CounterBoardLayoutSnapshot>? applied)
    {
        TryRead(board, request, out _, out var widgets);
        var refreshed = widgets.Select(w => HvacSeatMappingPatch.ReadRfWidget(board, Text(w, "WidgetId"))).Where(w => w is not null).Select(w => w!).ToArray();
        // Callback exceptions are swallowed so a confirmed save is still reported Ok.
        try { applied?.Invoke(board); } catch (Exception) { }
        return new(HvacApplyOutcome.Ok, "ok", refreshed);
    }
    private static bool TryRead(CounterBoardLayoutSnapshot board, HvacRfPauseRequest request, out JsonObject root, out List<JsonObject> widgets)
    {
        // A null overlay is parsed as an empty string, which throws JsonException and so returns
        // false.
        root = null!; widgets = new(); try { if (!board.IsConfigured || string.IsNullOrWhiteSpace(request.ProfileId)) return false; root = JsonNode.Parse(board.LayoutOverlayJson ?? string.Empty) as JsonObject; if (root is null || Get(root, "Widgets") is not JsonArray arr) return false;
        widgets = arr.OfType<JsonObject>().Where(w => string.Equals(Text(w, "Kind"), "rf-remote", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Text(w, "RfRemoteProfileId"), request.ProfileId.Trim(), StringComparison.OrdinalIgnoreCase)
            && (request.WidgetId is null || string.Equals(Text(w, "WidgetId"), request.WidgetId.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
        // Widget ids must be present and unique ignoring case; widgets "A" and "a" together make
        // the read fail.
        return widgets.Count > 0 && widgets.All(w => Text(w, "WidgetId").Length > 0) && widgets.Select(w => Text(w, "WidgetId")).Distinct(StringComparer.OrdinalIgnoreCase).Count() == widgets.Count; }
        catch (JsonException) { return false; } catch (InvalidOperationException) { return false; }
    }
    private static bool Valid(HvacRfPauseRequest request) => !string.IsNullOrWhiteSpace(request.ProfileId) && (string.IsNullOrWhiteSpace(request.PausedUntilUtc) || DateTimeOffset.TryParse(request.PausedUntilUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _));
    private static bool SameTime(string? a, string? b) => string.IsNullOrWhiteSpace(a) && string.IsNullOrWhiteSpace(b) || DateTimeOffset.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var x) && DateTimeOffset.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var y) && x == y;
    private static JsonNode? Get(JsonObject value, string name) => value.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    /// <summary>
    /// A non-string value makes GetValue throw InvalidOperationException, which TryRead catches.
    /// </summary>
    private static string Text(JsonObject value, string name) => Get(value, name)?.GetValue<string>()?.Trim() ?? string.Empty;
    // Faulted guards are local and return closed skipped.
    private static bool Allowed(Func<bool> guard) { try { return guard(); } catch (Exception) { return false; } }
    /// <summary>
    /// WaitAsync stops waiting at the timeout even if the action ignores the token; the timeout
    /// surfaces as OperationCanceledException while ct stays uncancelled.
    /// </summary>
    private static async Task<T> Timed<T>(Func<CancellationToken, Task<T>> action, TimeSpan timeout, CancellationToken ct)
    { using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct); linked.CancelAfter(timeout); return await action(linked.Token).WaitAsync(linked.Token).ConfigureAwait(true); }
}
