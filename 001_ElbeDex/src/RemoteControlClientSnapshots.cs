/*
 * Two immutable records carry what a remote-control client reported about itself and how a prepare
 * request ended. The client record stores identity, credentials, the connection endpoint and the
 * input settings as raw values, and works out readiness only when asked: IsReadyForConnection
 * first checks IsReady (status plus the credentials its provider path needs) and then IsFresh (how
 * old LastSeenAtUtc is). Timestamps stay as strings and are parsed only at check time, so a bad
 * value makes the client stale rather than throwing. Record equality compares LocalIpAddresses by
 * reference, not by its items.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Unicode;
using System.Xml.Serialization;
namespace ElbeDex
{
    /// <summary>
    /// All properties are init-only. Because of the constructor defaults, a call with only the
    /// first ten arguments gives Provider "rustdesk", InputMode "default", empty endpoint strings,
    /// zero ports and protocol version, and a null LocalIpAddresses.
    /// </summary>
    public sealed record RemoteControlClientSnapshot
    {
        public string PcNumber
        {
            get;
            init;
        }
        public string RustDeskId
        {
            get;
            init;
        }
        public string AccessPassword
        {
            get;
            init;
        }
        public string ClientStatus
        {
            get;
            init;
        }
        public string ClientVersion
        {
            get;
            init;
        }
        public string ServerHost
        {
            get;
            init;
        }
        public string ServerKey
        {
            get;
            init;
        }
        public string MachineName
        {
            get;
            init;
        }
        public string UserName
        {
            get;
            init;
        }
        public string LastSeenAtUtc
        {
            get;
            init;
        }
        public string RemoteIpAddress
        {
            get;
            init;
        }
        public IReadOnlyList<string> LocalIpAddresses
        {
            get;
            init;
        }
        public string PrepareRequestId
        {
            get;
            init;
        }
        public string PreparedAtUtc
        {
            get;
            init;
        }
        public string Provider
        {
            get;
            init;
        }
        public string ConnectionHost
        {
            get;
            init;
        }
        public int ConnectionPort
        {
            get;
            init;
        }
        public string MoonlightAppName
        {
            get;
            init;
        }
        public string ConnectionUserName
        {
            get;
            init;
        }
        public string ConnectionPassword
        {
            get;
            init;
        }
        public string InputMode
        {
            get;
            init;
        }
        public string VirtualHidInputHost
        {
            get;
            init;
        }
        public int VirtualHidInputPort
        {
            get;
            init;
        }
        public string VirtualHidInputToken
        {
            get;
            init;
        }
        public int VirtualHidInputProtocolVersion
        {
            get;
            init;
        }
        /// <summary>
        /// True only when every one of these holds: IsSunshineMoonlight accepts Provider,
        /// ClientVersion is "guest-remote" in any case, both connection credentials are exactly the
        /// literal "withheld" (case-sensitive), and every VirtualHid field is blank or zero. For
        /// example, "Guest-Remote" passes, a host of " " counts as blank, and a protocol version of
        /// 3 makes it false.
        /// </summary>
        public bool UsesGuestRemoteMoonlightStreamTransport
        {
            get
            {
                if (RemoteControlProviders.IsSunshineMoonlight(Provider) && string.Equals(ClientVersion, "guest-remote", StringComparison.OrdinalIgnoreCase) && string.Equals(ConnectionUserName, "withheld", StringComparison.Ordinal) && string.Equals(ConnectionPassword, "withheld", StringComparison.Ordinal) && string.IsNullOrWhiteSpace(VirtualHidInputHost) && VirtualHidInputPort == 0 && string.IsNullOrWhiteSpace(VirtualHidInputToken))
                {
                    return VirtualHidInputProtocolVersion == 0;
                }
                return false;
            }
        }
        /// <summary>
        /// Works in two stages. The outer gate needs ClientStatus "ready" in any case. When
        /// IsVhfVirtualHid accepts InputMode, it also needs either the guest transport or a
        /// complete VirtualHid endpoint: a non-blank host, a port from 1 to 65535, a non-blank
        /// token and protocol version 3 or higher. The provider-specific credential check comes
        /// after that.
        /// </summary>
        public bool IsReady
        {
            get
            {
                if (string.Equals(ClientStatus, "ready", StringComparison.OrdinalIgnoreCase) && (!RemoteControlInputModes.IsVhfVirtualHid(InputMode) || UsesGuestRemoteMoonlightStreamTransport || (!string.IsNullOrWhiteSpace(VirtualHidInputHost) && VirtualHidInputPort > 0 && VirtualHidInputPort <= 65535 && !string.IsNullOrWhiteSpace(VirtualHidInputToken) && VirtualHidInputProtocolVersion >= 3)))
                {
                    // Any provider that IsSunshineMoonlight rejects, including the default
                    // "rustdesk", needs a non-blank RustDeskId and a non-blank AccessPassword. The
                    // Connection* fields are ignored on this path.
                    if (!RemoteControlProviders.IsSunshineMoonlight(Provider))
                    {
                        if (!string.IsNullOrWhiteSpace(RustDeskId))
                        {
                            return !string.IsNullOrWhiteSpace(AccessPassword);
                        }
                        return false;
                    }
                    // The IsSunshineMoonlight path needs a non-blank host, user name and password,
                    // and a port from 1 to 65535. A guest snapshot passes the credential check
                    // because "withheld" is not blank. A port of 0 or 70000 gives false.
                    if (!string.IsNullOrWhiteSpace(ConnectionHost))
                    {
                        if (ConnectionPort > 0 && ConnectionPort <= 65535 && !string.IsNullOrWhiteSpace(ConnectionUserName))
                        {
                            return !string.IsNullOrWhiteSpace(ConnectionPassword);
                        }
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Values are stored exactly as given, with no trimming or checking. A null string makes
        /// the IsNullOrWhiteSpace checks count it as blank, and makes the string.Equals comparisons
        /// return false.
        /// </summary>
        public RemoteControlClientSnapshot(string PcNumber, string RustDeskId, string AccessPassword, string ClientStatus, string ClientVersion, string ServerHost, string ServerKey, string MachineName, string UserName, string LastSeenAtUtc, string RemoteIpAddress = "", IReadOnlyList<string> LocalIpAddresses = null, string PrepareRequestId = "", string PreparedAtUtc = "", string Provider = "rustdesk", string ConnectionHost = "", int ConnectionPort = 0, string MoonlightAppName = "", string ConnectionUserName = "", string ConnectionPassword = "", string InputMode = "default", string VirtualHidInputHost = "", int VirtualHidInputPort = 0, string VirtualHidInputToken = "", int VirtualHidInputProtocolVersion = 0)
        {
            this.PcNumber = PcNumber;
            this.RustDeskId = RustDeskId;
            this.AccessPassword = AccessPassword;
            this.ClientStatus = ClientStatus;
            this.ClientVersion = ClientVersion;
            this.ServerHost = ServerHost;
            this.ServerKey = ServerKey;
            this.MachineName = MachineName;
            this.UserName = UserName;
            this.LastSeenAtUtc = LastSeenAtUtc;
            this.RemoteIpAddress = RemoteIpAddress;
            this.LocalIpAddresses = LocalIpAddresses;
            this.PrepareRequestId = PrepareRequestId;
            this.PreparedAtUtc = PreparedAtUtc;
            this.Provider = Provider;
            this.ConnectionHost = ConnectionHost;
            this.ConnectionPort = ConnectionPort;
            this.MoonlightAppName = MoonlightAppName;
            this.ConnectionUserName = ConnectionUserName;
            this.ConnectionPassword = ConnectionPassword;
            this.InputMode = InputMode;
            this.VirtualHidInputHost = VirtualHidInputHost;
            this.VirtualHidInputPort = VirtualHidInputPort;
            this.VirtualHidInputToken = VirtualHidInputToken;
            this.VirtualHidInputProtocolVersion = VirtualHidInputProtocolVersion;
        }
        /// <summary>
        /// Parses with the invariant culture and RoundtripKind. A trailing "Z" gives a UTC value,
        /// an explicit offset gives a local value that is converted back below, and no zone gives
        /// Unspecified. A null or unparseable LastSeenAtUtc returns false.
        /// </summary>
        public bool IsFresh(DateTime utcNow, TimeSpan maxAge)
        {
            if (!DateTime.TryParse(LastSeenAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastSeen))
            {
                return false;
            }
            // An Unspecified value is treated as already being UTC, not local time, for both the
            // caller's clock and the stored timestamp. Local values are converted with
            // ToUniversalTime.
            DateTime nowUtc = ((utcNow.Kind == DateTimeKind.Unspecified) ? DateTime.SpecifyKind(utcNow, DateTimeKind.Utc) : utcNow.ToUniversalTime());
            DateTime lastSeenUtc = ((lastSeen.Kind == DateTimeKind.Unspecified) ? DateTime.SpecifyKind(lastSeen, DateTimeKind.Utc) : lastSeen.ToUniversalTime());
            // A last-seen time ahead of now is accepted only within
            // ClientRegistrationClockSkewTolerance, and maxAge plays no part in that case.
            if (lastSeenUtc > nowUtc)
            {
                return lastSeenUtc - nowUtc <= RemoteControlDefaults.ClientRegistrationClockSkewTolerance;
            }
            // The limit is inclusive. With now at 12:00:00, last seen at 11:59:00 and a maxAge of
            // 60 seconds, the age is exactly 60 seconds, so the result is true; at 11:58:59 it is
            // false.
            return nowUtc - lastSeenUtc <= maxAge;
        }

        /// <summary>
        /// IsReady is checked first, so a snapshot that is not ready never has its timestamp
        /// parsed.
        /// </summary>
        public bool IsReadyForConnection(DateTime utcNow, TimeSpan maxAge)
        {
            if (IsReady)
            {
                return IsFresh(utcNow, maxAge);
            }
            return false;
        }

        /// <summary>
        /// The out parameters follow the constructor's order, so deconstructing and then passing
        /// the values back positionally rebuilds an equal record.
        /// </summary>
        public void Deconstruct(out string PcNumber, out string RustDeskId, out string AccessPassword, out string ClientStatus, out string ClientVersion, out string ServerHost, out string ServerKey, out string MachineName, out string UserName, out string LastSeenAtUtc, out string RemoteIpAddress, out IReadOnlyList<string> LocalIpAddresses, out string PrepareRequestId, out string PreparedAtUtc, out string Provider, out string ConnectionHost, out int ConnectionPort, out string MoonlightAppName, out string ConnectionUserName, out string ConnectionPassword, out string InputMode, out string VirtualHidInputHost, out int VirtualHidInputPort, out string VirtualHidInputToken, out int VirtualHidInputProtocolVersion)
        {
            PcNumber = this.PcNumber;
            RustDeskId = this.RustDeskId;
            AccessPassword = this.AccessPassword;
            ClientStatus = this.ClientStatus;
            ClientVersion = this.ClientVersion;
            ServerHost = this.ServerHost;
            ServerKey = this.ServerKey;
            MachineName = this.MachineName;
            UserName = this.UserName;
            LastSeenAtUtc = this.LastSeenAtUtc;
            RemoteIpAddress = this.RemoteIpAddress;
            LocalIpAddresses = this.LocalIpAddresses;
            PrepareRequestId = this.PrepareRequestId;
            PreparedAtUtc = this.PreparedAtUtc;
            Provider = this.Provider;
            ConnectionHost = this.ConnectionHost;
            ConnectionPort = this.ConnectionPort;
            MoonlightAppName = this.MoonlightAppName;
            ConnectionUserName = this.ConnectionUserName;
            ConnectionPassword = this.ConnectionPassword;
            InputMode = this.InputMode;
            VirtualHidInputHost = this.VirtualHidInputHost;
            VirtualHidInputPort = this.VirtualHidInputPort;
            VirtualHidInputToken = this.VirtualHidInputToken;
            VirtualHidInputProtocolVersion = this.VirtualHidInputProtocolVersion;
        }
    }
    /// <summary>
    /// Holds the reported outcome of one prepare request, with no derived logic. Success and Status
    /// are stored separately and nothing here keeps them consistent. CompletedAtUtc stays a string
    /// and is never parsed. Provider and InputMode get the same defaults as in the client snapshot.
    /// </summary>
    public sealed record RemoteControlPrepareResultSnapshot
    {
        public string RequestId
        {
            get;
            init;
        }
        public string PcNumber
        {
            get;
            init;
        }
        public bool Success
        {
            get;
            init;
        }
        public string Status
        {
            get;
            init;
        }
        public string Message
        {
            get;
            init;
        }
        public string CompletedAtUtc
        {
            get;
            init;
        }
        public string Provider
        {
            get;
            init;
        }
        public string InputMode
        {
            get;
            init;
        }
        public RemoteControlPrepareResultSnapshot(string RequestId, string PcNumber, bool Success, string Status, string Message, string CompletedAtUtc, string Provider = "rustdesk", string InputMode = "default")
        {
            this.RequestId = RequestId;
            this.PcNumber = PcNumber;
            this.Success = Success;
            this.Status = Status;
            this.Message = Message;
            this.CompletedAtUtc = CompletedAtUtc;
            this.Provider = Provider;
            this.InputMode = InputMode;
        }

        /// <summary>
        /// The out parameters follow the constructor's order, so the values round-trip
        /// positionally.
        /// </summary>
        public void Deconstruct(out string RequestId, out string PcNumber, out bool Success, out string Status, out string Message, out string CompletedAtUtc, out string Provider, out string InputMode)
        {
            RequestId = this.RequestId;
            PcNumber = this.PcNumber;
            Success = this.Success;
            Status = this.Status;
            Message = this.Message;
            CompletedAtUtc = this.CompletedAtUtc;
            Provider = this.Provider;
            InputMode = this.InputMode;
        }
    }
}
