/*
 * Defines recipe ingredient and difficulty types, plus a company-info settings record with its
 * defaults and normalization. Normalize turns a possibly null snapshot into a fully populated one.
 * Null yields CreateDefaultSettings, and text fields are trimmed with blank values replaced by a
 * fallback. The PC count is clamped at zero, and the mobile number goes through InputSecurity with
 * a length limit.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex
{
    public sealed record CommunityRecipeIngredient(
        string Name = "",
        string Amount = "",
        int? Cost = null,
        string DistributorName = "",
        string DistributorSiteUrl = "");

    public static class CommunityRecipeDifficulties
    {
        public const string Easy = "easy";
        public const string Normal = "normal";
        public const string Hard = "hard";

        /// <summary>
        /// Lists the three difficulty keys in easy-to-hard order.
        /// </summary>
        public static readonly IReadOnlyList<string> All = [Easy, Normal, Hard];

        /// <summary>
        /// Matches exactly and case-sensitively, so "Easy" or a null value falls to the discard arm
        /// and yields an empty label.
        /// </summary>
        public static string Label(string value)
            => value switch
            {
                Easy => "쉬움",
                Normal => "보통",
                Hard => "어려움",
                _ => string.Empty
            };
    }

    public sealed record CompanyInfoSettingsSnapshot(
        string PcCafeName,
        int PcCount,
        string RepresentativeName,
        string BusinessRegistrationNumber,
        string EmailAddress,
        string MobilePhoneNumber,
        string BusinessAddress,
        string NoHardSystem,
        string LineCarrierAndSpeed);

    public static class CompanyInfoSettingsDefaults
    {
        public const string DefaultPcCafeName = "quavenia";

        public static CompanyInfoSettingsSnapshot CreateDefaultSettings()
        {
            // The defaults hold the default cafe name, a PC count of 0 and empty strings for every
            // other field.
            return new CompanyInfoSettingsSnapshot(
                DefaultPcCafeName,
                0,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty);
        }

        /// <summary>
        /// For example, a PcCount of -3 becomes 0. The mobile number skips NormalizeText and uses
        /// InputSecurity.NormalizePhoneNumberText capped at MaxPhoneNumberTextLength.
        /// </summary>
        public static CompanyInfoSettingsSnapshot Normalize(CompanyInfoSettingsSnapshot? settings)
        {
            if (settings is null)
            {
                return CreateDefaultSettings();
            }

            // PC카페명이 비어 있으면 기본 PC카페명으로 보완한다.
            return new CompanyInfoSettingsSnapshot(
                NormalizeText(settings.PcCafeName, DefaultPcCafeName),
                Math.Max(0, settings.PcCount),
                NormalizeText(settings.RepresentativeName),
                NormalizeText(settings.BusinessRegistrationNumber),
                NormalizeText(settings.EmailAddress),
                InputSecurity.NormalizePhoneNumberText(settings.MobilePhoneNumber, InputSecurity.MaxPhoneNumberTextLength),
                NormalizeText(settings.BusinessAddress),
                NormalizeText(settings.NoHardSystem),
                NormalizeText(settings.LineCarrierAndSpeed));
        }

        /// <summary>
        /// Null counts as empty before trimming, so " abc " gives "abc", while null or "   " gives
        /// the fallback, which is empty unless one is passed.
        /// </summary>
        private static string NormalizeText(string? value, string fallback = "")
        {
            var normalized = (value ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(normalized)
                ? fallback
                : normalized;
        }
    }
}
