/*
 * Result of a staff upload action: success, message, which files exist, and status.
 */
using System.Net.Http;
using System.Text.Json;

namespace ElbeDex;

public sealed record CentralStaffUploadActionResult(
    bool Success,
    string Message,
    bool HasContractFile = false,
    bool HasHealthCertificateFile = false,
    string Status = "");
