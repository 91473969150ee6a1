/*
 * Immutable record holding a store ID, seat number and challenge string.
 */
#nullable enable
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed record CustomerMemberAppLinkRequest(
    string StoreId,
    int SeatNumber,
    string Challenge);
