/*
 * Holds the display data for one game-history row as an immutable record. Computed properties turn
 * its optional strings and lists into null-free values and show/hide flags, and the icon falls
 * back to a per-game-kind source when no override is given.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;
using Npgsql;

#pragma warning disable CS0169, CS0108

namespace ElbeDex
{
    /// <summary>
    /// Every parameter after StatusBrush is optional, so short rows pass only seven values; empty
    /// or whitespace text counts as absent throughout.
    /// </summary>
    public sealed record ClientMarketingGameRecordItem(string GameKind, string Title, string Subtitle, string StatText, string PlayedAtText, string StatusText, string StatusBrush, string LookupUrl = "", string IconSourceOverride = "", string ChampionLevelText = "", IReadOnlyList<ClientMarketingRecordIconItem>? MiniIcons = null, IReadOnlyList<ClientMarketingRecordIconItem>? ItemIcons = null, IReadOnlyList<ClientMarketingRecordBadgeItem>? Badges = null, string KillsText = "", string DeathsText = "", string AssistsText = "", string KdaSummaryText = "", string RightTopText = "", string RightMiddleText = "", string RightBottomText = "")
    {
        /// <summary>
        /// Whitespace-only overrides are ignored; a real override is trimmed, so " a.png " yields
        /// "a.png".
        /// </summary>
        public string IconSource => string.IsNullOrWhiteSpace(IconSourceOverride) ? ClientMarketingGameTabItem.GetGameIconSource(GameKind) : IconSourceOverride.Trim();
        /// <summary>
        /// A null list becomes an empty array, so the view and Count checks never see null.
        /// </summary>
        public IReadOnlyList<ClientMarketingRecordIconItem> MiniIconItems => MiniIcons ?? Array.Empty<ClientMarketingRecordIconItem>();
        public IReadOnlyList<ClientMarketingRecordIconItem> ItemIconItems => ItemIcons ?? Array.Empty<ClientMarketingRecordIconItem>();
        public IReadOnlyList<ClientMarketingRecordBadgeItem> BadgeItems => Badges ?? Array.Empty<ClientMarketingRecordBadgeItem>();
        public bool HasStatText => !string.IsNullOrWhiteSpace(StatText);
        /// <summary>
        /// Any one of kills text, KDA summary, item icons or badges switches layout; deaths or
        /// assists text alone does not.
        /// </summary>
        public bool HasDetailedLayout => !string.IsNullOrWhiteSpace(KillsText) || !string.IsNullOrWhiteSpace(KdaSummaryText) || ItemIconItems.Count > 0 || BadgeItems.Count > 0;
        public bool HasChampionLevel => !string.IsNullOrWhiteSpace(ChampionLevelText);
        public bool HasKdaSummaryText => !string.IsNullOrWhiteSpace(KdaSummaryText);
        public bool HasRightTopText => !string.IsNullOrWhiteSpace(RightTopText);
        public bool HasRightMiddleText => !string.IsNullOrWhiteSpace(RightMiddleText);
        public bool HasRightBottomText => !string.IsNullOrWhiteSpace(RightBottomText);
        public bool CanOpenLookup => !string.IsNullOrWhiteSpace(LookupUrl);
        /// <summary>
        /// Follows CanOpenLookup, so the tooltip always matches whether a lookup link exists.
        /// </summary>
        public string LookupTooltip => CanOpenLookup ? "OP.GG에서 게임 기록 보기" : "OP.GG 조회 정보가 없습니다";
    }
}
