/*
 * Holds the outcome of one image-notice run, with an optional version, image count, written drives
 * and per-drive failure messages; the accessors turn null collections into empty ones.
 */
using System;
using System.Collections.Generic;

namespace PcCafeMonitorAgent
{
    internal sealed record ImageNoticeRunResult(
        ImageNoticeRunOutcome Outcome,
        string Message,
        string Version = "",
        int ImageCount = 0,
        IReadOnlyList<string>? Drives = null,
        IReadOnlyDictionary<string,string>? FailedDrives = null)
    {
        /// <summary>
        /// One shared instance, created once, is returned for every busy result.
        /// </summary>
        public static ImageNoticeRunResult Busy { get; } = new(ImageNoticeRunOutcome.Busy, "이미 이미지 공지를 맞추는 중입니다.");
        public IReadOnlyList<string> WrittenDrives => Drives ?? Array.Empty<string>();
        /// <summary>
        /// When FailedDrives is null, each read builds a new empty dictionary.
        /// </summary>
        public IReadOnlyDictionary<string,string> Failures => FailedDrives ?? new Dictionary<string,string>();
        /// <summary>
        /// True for Failed and Watermark only; Busy and all other outcomes give false.
        /// </summary>
        public bool ShouldBackOff => Outcome is ImageNoticeRunOutcome.Failed or ImageNoticeRunOutcome.Watermark;
    }

}
