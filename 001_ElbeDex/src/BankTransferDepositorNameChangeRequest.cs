/*
 * Declares the request record for changing the depositor name on a bank transfer, where only
 * DepositorName is required.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Npgsql;

namespace ElbeDex;

public sealed record BankTransferDepositorNameChangeRequest(
    string DepositorName,
    string RequestedBy = "",
    string ClientKey = "");
