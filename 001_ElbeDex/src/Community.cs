/*
 * Declares immutable positional records that carry request payloads and policy settings, several
 * with default values so callers may omit arguments; as records, instances compare equal when all
 * their field values match.
 */
using System;using System.Collections.Generic;
namespace ElbeDex{
public sealed record CommunityAppealResolveRequest(bool Accept,string Note);
public sealed record CommunityReportSlaRequest(int Hours);
/// <summary>
/// Bundles both policy records so a single request carries the point and promotion settings
/// together.
/// </summary>
public sealed record CommunityPolicySaveRequest(CommunityPointPolicy Points,CommunityPromotionPolicy Promotion);
public sealed record CommunityBestSettings(int ViewWeight=1,int LikeWeight=5,int CommentWeight=3,int WindowDays=7);
public sealed record CommunityPointPolicy(int PostPoint=0,int CommentPoint=0,int DailyCap=50);
public sealed record CommunityPromotionPolicy(int MinPosts=10,int MinComments=20,int MinPoints=100,bool IsActive=false);
public sealed record CommunityAttendanceCampaign(string Label="",int Multiplier=1,string StartsAtUtc="",string EndsAtUtc="",bool IsActive=false);
}
