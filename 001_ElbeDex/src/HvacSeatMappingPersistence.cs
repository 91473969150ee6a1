/*
 * Applies a requested seat mapping to a stored snapshot, for the AC integration settings or for
 * one RF widget in a counter board layout. Each method checks the permission guard and loads the
 * latest snapshot, then patches it. If the patch finds nothing to change, it returns without
 * writing. Otherwise it checks the guard again, saves, reloads and verifies. When an error follows
 * a save attempt, a reload decides whether the change landed anyway. Cancellation is rethrown only
 * when the caller's token requested it.
 */
namespace ElbeDex;
/// <summary>Apply = load latest + commit + verify + conditional sync (cloud/IoT sync remains caller's single responsibility).</summary>
public static class HvacSeatMappingPersistence
{
    public static async Task<HvacAcSeatMappingResult> SaveAcAsync(HvacAcSeatMappingRequest request,Func<CancellationToken,Task<IotIntegrationSettingsSnapshot>> load,Func<IotIntegrationSettingsSnapshot,CancellationToken,Task> save,Func<bool> canSend,CancellationToken ct)
    {
        // Marks that a write may have reached storage; the catch uses it to choose between
        // "seats.unconfirmed" and "seats.failed" and to decide whether to recheck.
        var sent=false;
        try
        {
            if(!Allowed(canSend))return new(HvacApplyOutcome.Skipped,"seats.access-denied",null);
            var latest=await load(ct).ConfigureAwait(true);
            if(!HvacSeatMappingPatch.TryPatchAc(latest,request,out var patched,out var noChange))return new(HvacApplyOutcome.Conflict,"seats.conflict",null);
            if(noChange)return new(HvacApplyOutcome.Ok,"ok",latest);
            ct.ThrowIfCancellationRequested();
            // Checked again after the awaited load, so a guard that turns false meanwhile still
            // blocks the write.
            if(!Allowed(canSend))return new(HvacApplyOutcome.Skipped,"seats.access-denied",null);
            // Set before the save, so a save that throws still counts as possibly written.
            sent=true;
            await save(patched,ct).ConfigureAwait(true);
            // Success is judged on a fresh load rather than on the patched copy.
            var saved=await load(ct).ConfigureAwait(true);
            return HvacSeatMappingPatch.VerifyAc(saved,request)?new(HvacApplyOutcome.Ok,"ok",saved):new(HvacApplyOutcome.Failed,"seats.unconfirmed",null);
        }
        catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
        catch
        {
            // The write may have landed even though a later step threw; a verified reload turns
            // that into Ok, and any recheck error except requested cancellation is ignored.
            if(sent)try
            {
                var recheck=await load(ct).ConfigureAwait(true);
                if(HvacSeatMappingPatch.VerifyAc(recheck,request))return new(HvacApplyOutcome.Ok,"ok",recheck);
            }
            catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
            catch { }
            return new(HvacApplyOutcome.Failed,sent?"seats.unconfirmed":"seats.failed",null);
        }
    }
    public static async Task<HvacRfWidgetSeatResult> SaveRfAsync(HvacRfWidgetSeatRequest request,Func<CancellationToken,Task<CounterBoardLayoutSnapshot>> load,Func<CounterBoardLayoutSnapshot,CancellationToken,Task<bool>> save,Func<bool> canSend,Action<CounterBoardLayoutSnapshot>? applied,CancellationToken ct)
    {
        var sent=false;
        try
        {
            if(!Allowed(canSend))return new(HvacApplyOutcome.Skipped,"seats.access-denied",null);
            var latest=await load(ct).ConfigureAwait(true);
            if(!HvacSeatMappingPatch.TryPatchRf(latest,request,out var patched,out var noChange))return new(HvacApplyOutcome.Conflict,"seats.conflict",null);
            if(noChange)return RfOk(latest,request,applied);
            ct.ThrowIfCancellationRequested();
            if(!Allowed(canSend))return new(HvacApplyOutcome.Skipped,"seats.access-denied",null);
            sent=true;
            // A save that reports false without throwing is a plain failure, not an unconfirmed
            // one.
            if(!await save(patched,ct).ConfigureAwait(true))return new(HvacApplyOutcome.Failed,"seats.failed",null);
            var saved=await load(ct).ConfigureAwait(true);
            return HvacSeatMappingPatch.VerifyRf(HvacSeatMappingPatch.ReadRfWidget(saved,request.Baseline.WidgetId),request)?RfOk(saved,request,applied):new(HvacApplyOutcome.Failed,"seats.unconfirmed",null);
        }
        catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
        catch
        {
            if(sent)try
            {
                var recheck=await load(ct).ConfigureAwait(true);
                if(HvacSeatMappingPatch.VerifyRf(HvacSeatMappingPatch.ReadRfWidget(recheck,request.Baseline.WidgetId),request))return RfOk(recheck,request,applied);
            }
            catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
            catch { }
            return new(HvacApplyOutcome.Failed,sent?"seats.unconfirmed":"seats.failed",null);
        }
    }
    /// <summary>
    /// Builds the Ok result before invoking the callback and swallows callback exceptions, so a
    /// failing callback cannot change an Ok outcome.
    /// </summary>
    private static HvacRfWidgetSeatResult RfOk(CounterBoardLayoutSnapshot persisted,HvacRfWidgetSeatRequest request,Action<CounterBoardLayoutSnapshot>? applied)
    {
        var result=new HvacRfWidgetSeatResult(HvacApplyOutcome.Ok,"ok",HvacSeatMappingPatch.ReadRfWidget(persisted,request.Baseline.WidgetId));
        try{applied?.Invoke(persisted);}catch{}
        return result;
    }
    /// <summary>
    /// A guard that throws counts as denied.
    /// </summary>
    private static bool Allowed(Func<bool> guard){try{return guard();}catch{return false;}}
}
