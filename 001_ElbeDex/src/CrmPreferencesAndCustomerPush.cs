/*
 * Defines remote-session display preferences as an immutable record whose defaults already pass
 * its own checks, plus plain records for customer push requests, push proof results and coupon
 * bridge results. Callers build or deserialize a CrmRemotePreferences, call Validate to reject
 * unknown or out-of-range values, and may call NormalizeStableWindowStart to get a copy that
 * starts in a window.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

/// <summary>
/// JSON deserialization fails on any property not declared here, so a misspelled or extra key is
/// rejected rather than silently ignored.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandlingAttribute(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record CrmRemotePreferences
{
    public string WindowMode
    {
        get;
        init;
    } = "windowed";

    public int WindowWidth
    {
        get;
        init;
    } = 1280;

    public int WindowHeight
    {
        get;
        init;
    } = 800;

    public string Monitor
    {
        get;
        init;
    } = "cursor";

    public string RdpResolution
    {
        get;
        init;
    } = "window";

    public int RdpWidth
    {
        get;
        init;
    } = 1920;

    public int RdpHeight
    {
        get;
        init;
    } = 1080;

    public bool RdpMultiMonitor
    {
        get;
        init;
    } = false;

    public bool RdpSmartSizing
    {
        get;
        init;
    } = true;

    public int RdpColorDepth
    {
        get;
        init;
    } = 32;

    public string RdpAudio
    {
        get;
        init;
    } = "local";

    public string RdpKeyboard
    {
        get;
        init;
    } = "fullscreen";

    public bool Clipboard
    {
        get;
        init;
    } = true;

    public string VncScale
    {
        get;
        init;
    } = "auto";

    public bool VncViewOnly
    {
        get;
        init;
    } = false;

    public bool VncToolbar
    {
        get;
        init;
    } = true;


    /// <summary>
    /// Runs Validate first, so invalid input throws before any change; a maximized mode comes back
    /// as a copy set to windowed with multi-monitor off, and every other mode returns the same
    /// instance.
    /// </summary>
    public CrmRemotePreferences NormalizeStableWindowStart()
    {
        Validate();
        if (WindowMode != "maximized") return this;
        return this with { WindowMode = "windowed", RdpMultiMonitor = false };
    }

    /// <summary>
    /// Checks every field against fixed sets or ranges and throws ArgumentException with a
    /// user-facing message at the first failing group; it returns this so it can be chained.
    /// </summary>
    public CrmRemotePreferences Validate()
    {
        if (WindowMode is not ("windowed" or "maximized" or "fullscreen" or "unchanged")
            || Monitor is not ("cursor" or "primary"))
            throw new ArgumentException("창 모드와 표시 모니터를 확인해 주세요.");
        // Window and RDP sizes share the bounds 640–7680 wide and 480–4320 tall, so an RdpWidth of
        // 600 throws even when RdpResolution is "window".
        if (WindowWidth is < 640 or > 7680
            || WindowHeight is < 480 or > 4320
            || RdpWidth is < 640 or > 7680
            || RdpHeight is < 480 or > 4320)
            throw new ArgumentException("가로는 640~7680, 세로는 480~4320 범위로 입력해 주세요.");
        if (RdpResolution is not ("window" or "screen" or "custom")
            || RdpColorDepth is not (16 or 24 or 32)
            || RdpAudio is not ("local" or "remote" or "off")
            || RdpKeyboard is not ("local" or "remote" or "fullscreen"))
            throw new ArgumentException("MSTSC 해상도·색상·소리·키보드 설정을 확인해 주세요.");
        // Multi-monitor is accepted only with fullscreen, so windowed plus RdpMultiMonitor true
        // throws.
        if (RdpMultiMonitor && WindowMode != "fullscreen")
            throw new ArgumentException("다중 모니터는 전체화면 모드에서 사용할 수 있습니다.");
        if (VncScale is not ("auto" or "50" or "75" or "100" or "200" or "125" or "150"))
            throw new ArgumentException("VNC 화면 배율을 확인해 주세요.");
        return this;
    }
}

public sealed record CustomerAutomaticPushRequest(string EventId, string RequestId, string MemberId, string Kind = "");
public sealed record CustomerAutomaticPushProofResult(CustomerPushSendRequest Message, string ExpiresAtUtc = "", string ReceiverPhone = "", string TeamRoomLinkToken = "");
public sealed record CustomerEventCouponBridgeResult(
    string ObservedAtUtc,
    IReadOnlyList<CustomerEventProductCoupon> Coupons,
    IReadOnlyList<CustomerEventDiscountCoupon>? DiscountCoupons = null,
    IReadOnlyList<RewardMarketingCampaignPublication>? Campaigns = null,
    string? NextCursor = null)
{
    /// <summary>
    /// Declared limit on the coupon count; nothing in this record enforces it.
    /// </summary>
    public const int MaxCoupons = 1000;
}
