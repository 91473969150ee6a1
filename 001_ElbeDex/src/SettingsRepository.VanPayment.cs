/*
 * Defines an immutable record of VAN payment settings: enable and test flags, the selected
 * provider with its options, merchant and terminal identity, and connection, timeout,
 * mock-approval and receipt-printing parameters.
 */
using Npgsql;
using System.Collections.Generic;
using System.Text.Json;

namespace ElbeDex;

public sealed record VanPaymentSettingsSnapshot(
    bool IsEnabled,
    bool TestMode,
    string SelectedProviderId,
    IReadOnlyList<VanProviderOptionSnapshot> ProviderOptions,
    string MerchantId,
    string TerminalId,
    string StoreName,
    string ConnectionMode,
    string IpAddress,
    int Port,
    string SerialPort,
    int BaudRate,
    string HttpEndpoint,
    string DllPath,
    int TimeoutSeconds,
    bool AutoApproveMock,
    bool PrintReceipt,
    string ExtraOptions = "",
    string WirelessTerminalBusinessNo = "",
    string WirelessTerminalCatId = "",
    string WirelessTerminalAppCatId = "",
    string KpnProductSerialNumber = "");
