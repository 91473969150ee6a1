/*
 * Immutable record types carry a mobile owner's view of seats and product orders: a summary of
 * seat counts, per-seat state with optional layout geometry, order line items, and a status-change
 * request. They hold data only, and nothing here computes or checks one field from another.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;
using System.Security.Principal;
using System.IO.Compression;

namespace ElbeDex
{
    public sealed record MobileOwnerSeatUsageSummary(
        int TotalSeatCount,
        int InUseSeatCount,
        int IdleSeatCount,
        int OfflineSeatCount,
        int CleaningSeatCount,
        double UtilizationPercent);

    /// <summary>
    /// The trailing parameters are optional, so callers without layout data can omit them and get
    /// zero geometry, scale 1 and empty remaining time.
    /// </summary>
    public sealed record MobileOwnerSeatSnapshot(
        string PcNumber,
        string DisplayName,
        string UserName,
        string MemberId,
        bool IsOnline,
        bool IsInUse,
        bool IsLocked,
        bool IsGuest,
        bool IsCleaning,
        string Status,
        int SortOrder = 0,
        double Left = 0,
        double Top = 0,
        double Width = 0,
        double Height = 0,
        double LayoutScale = 1,
        string RemainingTime = "");

    /// <summary>
    /// The recipe fields default to false and empty, so lines without a recipe can leave them out.
    /// </summary>
    public sealed record MobileOwnerProductOrderLineItem(
        string ProductId,
        string ProductName,
        int Quantity,
        int UnitPrice,
        string OptionSummary,
        int LineTotalAmount,
        bool HasRecipe = false,
        string RecipeText = "");

    /// <summary>
    /// Only the new status is carried, as a plain string.
    /// </summary>
    public sealed record MobileOwnerProductOrderStatusUpdateRequest(string Status);
}
