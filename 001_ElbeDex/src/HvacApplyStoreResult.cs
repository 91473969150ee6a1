/*
 * One HVAC apply outcome for a store target, with its code and arguments.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record HvacApplyStoreResult(
    HvacStore Store,
    string Target,
    HvacApplyOutcome Outcome,
    string Code,
    IReadOnlyList<string> Args);
