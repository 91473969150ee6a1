/*
 * Bundles a month string, a generation timestamp string and a read-only list of staff attendance
 * entries into one record.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record MobileOwnerAttendanceSnapshot(
    string Month,
    string GeneratedAtUtc,
    IReadOnlyList<MobileOwnerStaffAttendance> StaffMembers);
