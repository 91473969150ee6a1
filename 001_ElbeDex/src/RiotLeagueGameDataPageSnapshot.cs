/*
 * One page of game data snapshots, with the total count, page number and page size.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed record RiotLeagueGameDataPageSnapshot(
    IReadOnlyList<RiotLeagueGameDataSnapshot> Items,
    int TotalCount,
    int Page,
    int PageSize);
