using System.Collections.Generic;

namespace ElbeDex;

/// <summary>依 Store 與 Target 分組的多筆 <see cref="HvacChange"/>。</summary>
public sealed record HvacChangeGroup(HvacStore Store, string Target, IReadOnlyList<HvacChange> Changes);
