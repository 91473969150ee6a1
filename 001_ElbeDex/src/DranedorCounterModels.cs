/*
 * Immutable records describing tablets with their seats and map pins, a seat layout, a
 * revision-tagged snapshot combining both, and small password and merchant payloads.
 */
using System.Drawing;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Timers;
using Npgsql;
using WinForms = System.Windows.Forms;
using WinFormsTimer = System.Windows.Forms.Timer;
#pragma warning disable CA1416
#pragma warning disable WFO5001

namespace ElbeDex
{
/// <summary>
/// Only TabletId through PinY must be given; omitted values yield an unregistered, offline tablet
/// in "pay" mode with no timestamps, and null PinX or PinY means no pin.
/// </summary>
public sealed record DranedorTablet(
    string TabletId,
    string Name,
    string Color,
    IReadOnlyList<string> SeatNumbers,
    double? PinX,
    double? PinY,
    bool IsRegistered = false,
    DateTime? LastSeenAtUtc = null,
    bool IsOnline = false,
    DateTime? ClaimableUntilUtc = null,
    string AppMode = "pay",
    DateTime? AppModeAtUtc = null,
    bool TeamRoomModeAuthorized = false);
public sealed record DranedorLayoutSeat(string SeatNumber, double Left, double Top, double Width, double Height);
/// <summary>
/// Record equality compares the lists by reference, not by their contents.
/// </summary>
public sealed record DranedorCounterSnapshot(string Revision, IReadOnlyList<DranedorTablet> Tablets, IReadOnlyList<DranedorLayoutSeat> Layout, bool StaffPasswordConfigured = false);
public sealed record DranedorStaffPasswordRequest(string Password);
public sealed record DranedorCounterAuthorizationRequest(string Password);
public sealed record DranedorAppPosMerchant(string BusinessNo, string CatId, string AppCatId);
}
