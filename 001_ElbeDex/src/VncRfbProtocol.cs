using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

internal static class VncRfbProtocol
{
    /// <summary>
    /// Encoding numbers carried in SetEncodings and in rectangle headers. The negative ones are
    /// pseudo-encodings, and ReadRectAsync has a sizing case for each value listed here.
    /// </summary>
    public const int EncodingRaw = 0;
    public const int EncodingCopyRect = 1;
    public const int EncodingRre = 2;
    public const int EncodingCoRre = 4;
    public const int EncodingHextile = 5;
    public const int EncodingTight = 7;
    public const int EncodingDesktopSize = -223;
    public const int EncodingLastRect = -224;
    public const int EncodingPointerPos = -232;
    public const int EncodingRichCursor = -239;
    public const int EncodingXCursor = -240;

    /// <summary>
    /// Message type bytes from viewer to server. ReadClientMessageAsync uses them to know how many
    /// bytes each message occupies.
    /// </summary>
    public const byte ClientSetPixelFormat = 0;
    public const byte ClientSetEncodings = 2;
    public const byte ClientFramebufferUpdateRequest = 3;
    public const byte ClientKeyEvent = 4;
    public const byte ClientPointerEvent = 5;
    public const byte ClientCutText = 6;

    /// <summary>
    /// Message type bytes from server to viewer. TightExtension (252 = 0xFC) starts extension
    /// messages in both directions and becomes the top byte of the 32-bit extension code.
    /// </summary>
    public const byte ServerFramebufferUpdate = 0;
    public const byte ServerSetColourMapEntries = 1;
    public const byte ServerBell = 2;
    public const byte ServerCutText = 3;
    public const byte TightExtension = 252;

    /// <summary>
    /// Tight security type, chosen alongside VNC auth (2) and None (1). Each Ft* value below is a
    /// full extension code: 0xFC is the TightExtension type byte and the low three bytes follow it
    /// on the wire.
    /// </summary>
    public const uint SecurityTight = 16;
    public const uint FtCompressionSupportRequest = 0xFC00_0100;
    public const uint FtCompressionSupportReply = 0xFC00_0101;
    public const uint FtFileListRequest = 0xFC00_0102;
    public const uint FtFileListReply = 0xFC00_0103;
    public const uint FtMd5Request = 0xFC00_0104;
    public const uint FtMd5Reply = 0xFC00_0105;
    public const uint FtUploadStartRequest = 0xFC00_0106;
    public const uint FtUploadStartReply = 0xFC00_0107;
    public const uint FtUploadDataRequest = 0xFC00_0108;
    public const uint FtUploadDataReply = 0xFC00_0109;
    public const uint FtUploadEndRequest = 0xFC00_010A;
    public const uint FtUploadEndReply = 0xFC00_010B;
    public const uint FtDownloadStartRequest = 0xFC00_010C;
    public const uint FtDownloadStartReply = 0xFC00_010D;
    public const uint FtDownloadDataRequest = 0xFC00_010E;
    public const uint FtDownloadDataReply = 0xFC00_010F;
    public const uint FtDownloadEndReply = 0xFC00_0110;
    public const uint FtMkdirRequest = 0xFC00_0111;
    public const uint FtMkdirReply = 0xFC00_0112;
    public const uint FtRemoveRequest = 0xFC00_0113;
    public const uint FtRemoveReply = 0xFC00_0114;
    public const uint FtRenameRequest = 0xFC00_0115;
    public const uint FtRenameReply = 0xFC00_0116;
    public const uint FtDirSizeRequest = 0xFC00_0117;
    public const uint FtDirSizeReply = 0xFC00_0118;
    public const uint FtLastRequestFailedReply = 0xFC00_0119;
    /// <summary>
    /// Client and server UTF-8 clipboard use the same code and are told apart only by direction,
    /// which is why the client and server relay checks are separate.
    /// </summary>
    public const uint ClientCutTextUtf8 = 0xFC00_0200;
    public const uint EnableCutTextUtf8 = 0xFC00_0201;
    public const uint ServerCutTextUtf8 = 0xFC00_0200;

    /// <summary>
    /// Upper bound for any length-prefixed file-transfer string, checked before the bytes are
    /// copied.
    /// </summary>
    private const int MaxFtStringBytes = 65536;
    /// <summary>
    /// Default limit of 64 MiB on the data length inside one file-transfer block header.
    /// </summary>
    public const long DefaultMaxExtensionBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Used for both the Tight tunnel list and the Tight auth list, so a huge count is rejected
    /// before 16 bytes per entry are read.
    /// </summary>
    private const int MaxSecurityTypes = 64;
    /// <summary>
    /// Limit on the desktop name length announced in ServerInit.
    /// </summary>
    private const int MaxNameBytes = 65536;
    /// <summary>
    /// Tight data shorter than 12 bytes is sent raw with no length prefix. Both handshakes also
    /// read the 12-byte version greeting with this same value.
    /// </summary>
    private const int TightMinToCompress = 12;

    /// <summary>
    /// Codes a viewer sends; they decide which client extension messages may be relayed to the
    /// host.
    /// </summary>
    private static readonly HashSet<uint> FileTransferRequests =
    [
        FtCompressionSupportRequest, FtFileListRequest, FtMd5Request, FtUploadStartRequest,
        FtUploadDataRequest, FtUploadEndRequest, FtDownloadStartRequest, FtDownloadDataRequest,
        FtMkdirRequest, FtRemoveRequest, FtRenameRequest, FtDirSizeRequest
    ];

    /// <summary>
    /// Codes the host sends back, including the failure reply that BuildFileTransferFailed also
    /// produces.
    /// </summary>
    private static readonly HashSet<uint> FileTransferReplies =
    [
        FtCompressionSupportReply, FtFileListReply, FtMd5Reply, FtUploadStartReply,
        FtUploadDataReply, FtUploadEndReply, FtDownloadStartReply, FtDownloadDataReply,
        FtDownloadEndReply, FtMkdirReply, FtRemoveReply, FtRenameReply, FtDirSizeReply,
        FtLastRequestFailedReply
    ];

    /// <summary>
    /// The single auth record offered to a Tight viewer when a password is set: code 2 (VNC auth)
    /// with the vendor and name strings shown.
    /// </summary>
    private static readonly RfbCapability VncAuthCapability =
        RfbCapability.Create(2, "STDV", "VNCAUTH_");

    public static bool IsFileTransferRequest(uint code) => FileTransferRequests.Contains(code);

    public static bool IsFileTransferReply(uint code) => FileTransferReplies.Contains(code);

    /// <summary>뷰어->서버 경로로 보낼 수 있는 확장(Tight 파일전송 + UTF-8 클립보드)인지.</summary>
    public static bool IsRelayableClientMessage(uint code) =>
        IsFileTransferRequest(code) || code is ClientCutTextUtf8 or EnableCutTextUtf8;

    /// <summary>서버->뷰어 경로로 보낼 수 있는 확장(Tight 파일전송 + UTF-8 클립보드)인지.</summary>
    public static bool IsRelayableServerMessage(uint code) =>
        IsFileTransferReply(code) || code == ServerCutTextUtf8;

    /// <summary>뷰어에게 통지할 Tight 목록: 파일전송 + UTF-8 클립보드 메시지와 이어받을 수 있는 인코딩만 남긴다.</summary>
    public static RfbTightCapabilities FilterForViewer(RfbTightCapabilities? upstream)
    {
        // With no upstream Tight capabilities the viewer gets the empty set. Otherwise each of the
        // three lists is filtered on its own and keeps the original records, so only codes passing
        // the relay and encoding checks are advertised.
        if (upstream is null) return RfbTightCapabilities.Empty;
        return new RfbTightCapabilities(
            upstream.ServerMessages.Where(c => IsRelayableServerMessage(c.Code)).ToArray(),
            upstream.ClientMessages.Where(c => IsRelayableClientMessage(c.Code)).ToArray(),
            upstream.Encodings.Where(c => IsResumableEncoding((int)c.Code)).ToArray());
    }

    /// <summary>VNC 호스트가 거부해 차단하는 파일전송 요청에 되돌리는 실패 응답.</summary>
    public static byte[] BuildFileTransferFailed(string message)
    {
        // Layout: a 4-byte code whose first byte 0xFC is the TightExtension type, a 4-byte
        // big-endian length, then UTF-8 text. Example: "Denied" gives 8 + 6 = 14 bytes. This is
        // the shape CopyServerExtensionBodyAsync expects for FtLastRequestFailedReply.
        byte[] text = System.Text.Encoding.UTF8.GetBytes(message);
        byte[] bytes = new byte[8 + text.Length];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, FtLastRequestFailedReply);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), (uint)text.Length);
        text.CopyTo(bytes.AsSpan(8));
        return bytes;
    }

    public static byte[] BuildEnableCutTextUtf8()
    {
        // Only the 4-byte code, since EnableCutTextUtf8 carries no body, as
        // CopyClientExtensionBodyAsync also assumes.
        byte[] bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, EnableCutTextUtf8);
        return bytes;
    }

    public static bool IsResumableEncoding(int encoding)
    {
        // Accepts every encoding that ReadRectAsync has a case for, plus the two inclusive
        // ten-value ranges -256..-247 and -32..-23. Anything else returns false and is dropped
        // from the viewer's encoding capabilities.
        bool standard = encoding is EncodingRaw or EncodingCopyRect or EncodingRre or EncodingCoRre
            or EncodingHextile or EncodingTight or EncodingDesktopSize or EncodingLastRect
            or EncodingPointerPos or EncodingRichCursor or EncodingXCursor;
        if (!standard)
        {
            bool jpeg = encoding is >= -256 and <= -247 or >= -32 and <= -23;
            if (!jpeg) return false;
        }
        return true;
    }

    public static byte[] VncAuthResponse(string password, ReadOnlySpan<byte> challenge)
    {
        // The challenge is encrypted as two 8-byte DES blocks, so it must be exactly 16 bytes.
        if (challenge.Length != 16)
            throw new RfbProtocolException("VNC 인증 도전값 길이가 다릅니다.");
        byte[] key = new byte[8];
        // The DES key is the first 8 Latin-1 bytes of the password, each with its bits mirrored.
        // Shorter passwords leave zero bytes, longer ones are cut at 8, and null counts as empty.
        byte[] bytes = System.Text.Encoding.Latin1.GetBytes(password ?? string.Empty);
        for (int i = 0; i < key.Length && i < bytes.Length; i++)
            key[i] = ReverseBits(bytes[i]);
        using DES des = DES.Create();
        des.Key = key;
        // ECB without padding encrypts each 8-byte half of the challenge separately, giving the
        // 16-byte response.
        return des.EncryptEcb(challenge, PaddingMode.None);
    }

    /// <summary>
    /// Mirrors the bit order of a byte, moving bit i to bit 7-i, as the VNC key setup requires.
    /// Example: 'a' = 0x61 = 01100001 becomes 10000110 = 0x86.
    /// </summary>
    private static byte ReverseBits(byte value)
    {
        int result = 0;
        for (int i = 0; i < 8; i++)
            if ((value & (1 << i)) != 0) result |= 0x80 >> i;
        return (byte)result;
    }

    private static int ParseVersion(byte[] version)
    {
        string text = System.Text.Encoding.ASCII.GetString(version);
        // The greeting must be exactly of the form "RFB xxx.yyy\n": prefix, '.' at index 7,
        // newline at index 11, numeric fields, and major version 3.
        if (!text.StartsWith("RFB ", StringComparison.Ordinal) || text[7] != '.' || text[11] != '\n' ||
            !int.TryParse(text.AsSpan(4, 3), out int major) ||
            !int.TryParse(text.AsSpan(8, 3), out int minor) || major != 3)
        {
            throw new RfbProtocolException("RFB 버전 인사가 올바르지 않습니다.");
        }
        // Folds the minor version onto the three variants handled: 8 and above become 8, 7 stays
        // 7, and anything else, such as 003.005, is treated as 3.
        return minor >= 8 ? 8 : (minor == 7 ? 7 : 3);
    }

    private static async ValueTask<string> ReadReasonAsync(
        RfbInput input,
        CancellationToken cancellationToken)
    {
        // A reason is a 4-byte length followed by UTF-8. Lengths over 4096 are rejected before any
        // text is read.
        uint length = await input.ReadUInt32Async(cancellationToken).ConfigureAwait(false);
        if (length > 4096)
            throw new RfbProtocolException("거절 사유가 너무 깁니다.");
        return System.Text.Encoding.UTF8.GetString(
            await input.ReadBytesAsync((int)length, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Big-endian 4-byte form used for every security number, auth number and length written by
    /// this class.
    /// </summary>
    private static byte[] UInt32(uint value)
    {
        byte[] bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        return bytes;
    }

    private static async ValueTask WriteAsync(
        Stream output,
        byte[] bytes,
        CancellationToken cancellationToken)
    {
        // Each write is flushed because, during the handshake, each side waits for the other's
        // reply before continuing.
        await output.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Acts as the viewer toward the VNC host. It echoes the folded version, negotiates security,
    /// answers the VNC challenge with the password, and sends ClientInit. It returns the ServerInit
    /// fields, plus the Tight capability lists when Tight was chosen. A nonzero security result
    /// throws VncAuthenticationException; other protocol errors throw RfbProtocolException.
    /// </summary>
    public static async Task<RfbServerInit> ClientHandshakeAsync(
        RfbInput input,
        Stream output,
        string password,
        CancellationToken cancellationToken)
    {
        byte[] versionBytes = await input.ReadBytesAsync(TightMinToCompress, cancellationToken).ConfigureAwait(false);
        int minor = ParseVersion(versionBytes);
        // Example: a host greeting of 003.889 folds to 8, so the reply is "RFB 003.008\n".
        await WriteAsync(output, System.Text.Encoding.ASCII.GetBytes($"RFB 003.00{minor}\n"), cancellationToken).ConfigureAwait(false);

        uint security;
        if (minor == 3)
        {
            // In 3.3 the host names the type itself as a 4-byte number; 0 means refusal, followed
            // by a reason.
            security = await input.ReadUInt32Async(cancellationToken).ConfigureAwait(false);
            if (security == 0)
                throw new RfbProtocolException("VNC 서버가 연결을 거절했습니다. " +
                    await ReadReasonAsync(input, cancellationToken).ConfigureAwait(false));
        }
        else
        {
            // In 3.7 and later a count byte precedes one byte per offered type; a count of 0 means
            // refusal, followed by a reason.
            byte count = await input.ReadByteAsync(cancellationToken).ConfigureAwait(false);
            if (count == 0)
                throw new RfbProtocolException("VNC 서버가 연결을 거절했습니다. " +
                    await ReadReasonAsync(input, cancellationToken).ConfigureAwait(false));
            byte[] types = await input.ReadBytesAsync(count, cancellationToken).ConfigureAwait(false);
            // Preference order is Tight, then VNC auth, then None. Example: offered [1, 2] picks
            // 2. The chosen byte is sent back as a single byte.
            security = types.Contains((byte)SecurityTight) ? SecurityTight :
                (types.Contains((byte)2) ? 2u : (types.Contains((byte)1) ? 1u :
                    throw new RfbProtocolException("VNC 서버가 지원하는 보안 방식이 없습니다.")));
            await WriteAsync(output, [(byte)security], cancellationToken).ConfigureAwait(false);
        }

        bool tight = security == SecurityTight;
        uint authentication = security;
        if (tight)
        {
            // Tight: the tunnel list comes first. If any tunnels are offered, their 16-byte
            // records are skipped and 0 (no tunnel) is chosen.
            uint tunnelCount = await input.ReadUInt32Async(cancellationToken).ConfigureAwait(false);
            if (tunnelCount > MaxSecurityTypes)
                throw new RfbProtocolException("터널 목록이 너무 깁니다.");
            if (tunnelCount > 0)
            {
                await input.ReadBytesAsync((int)tunnelCount * 16, cancellationToken).ConfigureAwait(false);
                await WriteAsync(output, UInt32(0), cancellationToken).ConfigureAwait(false);
            }
            // Then the auth capability list follows. An empty list means no authentication,
            // treated like None.
            uint authCount = await input.ReadUInt32Async(cancellationToken).ConfigureAwait(false);
            if (authCount > MaxSecurityTypes)
                throw new RfbProtocolException("인증 목록이 너무 깁니다.");
            if (authCount == 0)
            {
                authentication = 1;
            }
            else
            {
                byte[] codes = await input.ReadBytesAsync((int)authCount * 16, cancellationToken).ConfigureAwait(false);
                var offered = new List<uint>();
                for (int i = 0; i < authCount; i++)
                    offered.Add(BinaryPrimitives.ReadUInt32BigEndian(codes.AsSpan(i * 16)));
                authentication = offered.Contains((uint)2) ? 2u : (offered.Contains((uint)1) ? 1u :
                    throw new RfbProtocolException("VNC 서버가 지원하는 인증 방식이 없습니다."));
                await WriteAsync(output, UInt32(authentication), cancellationToken).ConfigureAwait(false);
            }
        }
        else if (security is not 1 and not 2)
        {
            // Outside Tight, a 3.3 host may name any type, but only None and VNC auth can
            // continue.
            throw new RfbProtocolException("VNC 서버가 지원하지 않는 보안 방식을 골랐습니다.");
        }

        if (authentication == 2)
        {
            byte[] challenge = await input.ReadBytesAsync(16, cancellationToken).ConfigureAwait(false);
            await WriteAsync(output, VncAuthResponse(password, challenge), cancellationToken).ConfigureAwait(false);
        }
        // A SecurityResult word follows VNC auth in every version, and follows None only in 3.8. A
        // reason string accompanies failure only in 3.8; otherwise the default message is used.
        if (authentication == 2 || minor >= 8)
        {
            uint result = await input.ReadUInt32Async(cancellationToken).ConfigureAwait(false);
            if (result != 0)
            {
                string reason = minor >= 8
                    ? await ReadReasonAsync(input, cancellationToken).ConfigureAwait(false)
                    : string.Empty;
                throw new VncAuthenticationException(reason.Length > 0 ? reason : "VNC 비밀번호가 맞지 않습니다.");
            }
        }

        // ClientInit with the shared flag set to 1, which asks the host not to disconnect its
        // other clients.
        await WriteAsync(output, [1], cancellationToken).ConfigureAwait(false);
        // ServerInit fixed part: width (2 bytes), height (2), pixel format (16) and name length
        // (4), 24 bytes in all.
        byte[] init = await input.ReadBytesAsync(24, cancellationToken).ConfigureAwait(false);
        ushort width = BinaryPrimitives.ReadUInt16BigEndian(init);
        ushort height = BinaryPrimitives.ReadUInt16BigEndian(init.AsSpan(2));
        byte[] pixelFormat = init.AsSpan(4, 16).ToArray();
        // The 16 pixel-format bytes are handed to RfbPixelFormat.Parse and the result is not kept;
        // the raw bytes are what RfbServerInit receives.
        RfbPixelFormat.Parse(pixelFormat);
        uint nameLength = BinaryPrimitives.ReadUInt32BigEndian(init.AsSpan(20));
        if (nameLength > MaxNameBytes)
            throw new RfbProtocolException("데스크톱 이름이 너무 깁니다.");
        byte[] name = await input.ReadBytesAsync((int)nameLength, cancellationToken).ConfigureAwait(false);

        RfbTightCapabilities? tightCapabilities = null;
        if (tight)
        {
            // Tight capabilities follow ServerInit: three 16-bit counts and two padding bytes,
            // then 16-byte records for server messages, client messages and encodings, in that
            // order, capped at 4096 records in total.
            byte[] counts = await input.ReadBytesAsync(8, cancellationToken).ConfigureAwait(false);
            int serverCount = BinaryPrimitives.ReadUInt16BigEndian(counts);
            int clientCount = BinaryPrimitives.ReadUInt16BigEndian(counts.AsSpan(2));
            int encodingCount = BinaryPrimitives.ReadUInt16BigEndian(counts.AsSpan(4));
            if (serverCount + clientCount + encodingCount > 4096)
                throw new RfbProtocolException("능력 목록이 너무 깁니다.");
            var serverMessages = await ReadCapabilitiesAsync(input, serverCount, cancellationToken).ConfigureAwait(false);
            var clientMessages = await ReadCapabilitiesAsync(input, clientCount, cancellationToken).ConfigureAwait(false);
            var encodings = await ReadCapabilitiesAsync(input, encodingCount, cancellationToken).ConfigureAwait(false);
            tightCapabilities = new RfbTightCapabilities(serverMessages, clientMessages, encodings);
        }
        return new RfbServerInit(width, height, pixelFormat, name, tightCapabilities);
    }

    private static async Task<IReadOnlyList<RfbCapability>> ReadCapabilitiesAsync(
        RfbInput input, int count, CancellationToken cancellationToken)
    {
        // Each record keeps its raw 16 bytes, so WriteServerInitAsync can write it out unchanged.
        // Its code is the first 4 bytes.
        var result = new List<RfbCapability>(count);
        for (int i = 0; i < count; i++)
        {
            byte[] raw = await input.ReadBytesAsync(16, cancellationToken).ConfigureAwait(false);
            result.Add(new RfbCapability(BinaryPrimitives.ReadUInt32BigEndian(raw), raw));
        }
        return result;
    }

    /// <summary>
    /// Acts as the host toward a viewer. It always announces 3.8 and then follows the viewer's
    /// folded version. A null or empty password means security None; otherwise VNC auth is used
    /// with a fresh random challenge. It returns true only when offerTight is set and the viewer
    /// picked Tight. It ends after reading ClientInit; ServerInit is written separately by
    /// WriteServerInitAsync.
    /// </summary>
    public static async Task<bool> ServerHandshakeAsync(
        RfbInput input,
        Stream output,
        string password,
        CancellationToken cancellationToken,
        bool offerTight = false)
    {
        await WriteAsync(output, System.Text.Encoding.ASCII.GetBytes("RFB 003.008\n"), cancellationToken).ConfigureAwait(false);
        byte[] versionBytes = await input.ReadBytesAsync(TightMinToCompress, cancellationToken).ConfigureAwait(false);
        int minor = ParseVersion(versionBytes);
        bool requirePassword = !string.IsNullOrEmpty(password);
        // Type 2 (VNC auth) when a password is set, type 1 (None) otherwise.
        byte security = requirePassword ? (byte)2 : (byte)1;
        bool tight = false;

        if (minor == 3)
        {
            // A 3.3 viewer cannot choose, so the server states the type as a 4-byte number.
            await WriteAsync(output, UInt32(security), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // The list is count-prefixed: [2, 16, type] when Tight is offered, otherwise [1,
            // type]. The viewer's answer must be one of the listed types.
            await WriteAsync(output, offerTight ? [2, (byte)SecurityTight, security] : [1, security], cancellationToken).ConfigureAwait(false);
            byte selected = await input.ReadByteAsync(cancellationToken).ConfigureAwait(false);
            tight = offerTight && selected == SecurityTight;
            if (selected != security && !tight)
            {
                await WriteFailureAsync(output, minor, "Unsupported security type.", cancellationToken).ConfigureAwait(false);
                throw new RfbProtocolException("뷰어가 내놓지 않은 보안 방식을 골랐습니다.");
            }
        }

        if (tight)
        {
            // Tight: announce zero tunnels.
            await WriteAsync(output, UInt32(0), cancellationToken).ConfigureAwait(false);
            if (requirePassword)
            {
                byte[] challengeCapability = VncAuthCapability.Raw;
                // With a password, the auth list has one entry, the VNC-auth record, and the
                // viewer must answer with code 2.
                await WriteAsync(output, [.. UInt32(1), .. challengeCapability], cancellationToken).ConfigureAwait(false);
                uint authentication = await input.ReadUInt32Async(cancellationToken).ConfigureAwait(false);
                if (authentication != 2)
                {
                    await WriteFailureAsync(output, minor, "Unsupported authentication type.", cancellationToken).ConfigureAwait(false);
                    throw new RfbProtocolException("뷰어가 내놓지 않은 인증 방식을 골랐습니다.");
                }
            }
            else
            {
                // Without a password, an empty auth list means no authentication under Tight.
                await WriteAsync(output, UInt32(0), cancellationToken).ConfigureAwait(false);
            }
        }

        if (requirePassword)
        {
            // A new random challenge for each connection. The expected answer comes from the same
            // DES routine the client side uses, and the comparison takes fixed time.
            byte[] challenge = RandomNumberGenerator.GetBytes(16);
            await WriteAsync(output, challenge, cancellationToken).ConfigureAwait(false);
            byte[] response = await input.ReadBytesAsync(16, cancellationToken).ConfigureAwait(false);
            if (!CryptographicOperations.FixedTimeEquals(response, VncAuthResponse(password, challenge)))
            {
                await WriteFailureAsync(output, minor, "Authentication failed.", cancellationToken).ConfigureAwait(false);
                throw new VncAuthenticationException("뷰어의 VNC 인증이 맞지 않습니다.");
            }
            await WriteAsync(output, UInt32(0), cancellationToken).ConfigureAwait(false);
        }
        else if (minor >= 8)
        {
            // None still gets a success SecurityResult in 3.8; 3.3 and 3.7 viewers expect none.
            await WriteAsync(output, UInt32(0), cancellationToken).ConfigureAwait(false);
        }
        // The ClientInit shared flag is read and ignored.
        await input.ReadByteAsync(cancellationToken).ConfigureAwait(false);
        return tight;
    }

    /// <summary>
    /// Sends SecurityResult 1 and, for 3.8 viewers, an ASCII reason with a 4-byte length.
    /// IOException is swallowed, so the exception the caller throws next is the one that surfaces
    /// even if the viewer has already gone.
    /// </summary>
    private static async ValueTask WriteFailureAsync(
        Stream output, int minor, string reason, CancellationToken cancellationToken)
    {
        try
        {
            using var bytes = new MemoryStream();
            bytes.Write(UInt32(1));
            if (minor >= 8)
            {
                byte[] text = System.Text.Encoding.ASCII.GetBytes(reason);
                bytes.Write(UInt32((uint)text.Length));
                bytes.Write(text);
            }
            await WriteAsync(output, bytes.ToArray(), cancellationToken).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
    }

    public static async Task WriteServerInitAsync(
        Stream output,
        RfbServerInit init,
        CancellationToken cancellationToken)
    {
        // Builds all of ServerInit in memory and sends it in one write: the 24-byte header, the
        // name, and, when Tight capabilities exist, the counts block (its two padding bytes left
        // zero) followed by every raw record in server, client, encoding order. This mirrors what
        // ClientHandshakeAsync parses.
        using var bytes = new MemoryStream();
        byte[] header = new byte[24];
        BinaryPrimitives.WriteUInt16BigEndian(header, init.Width);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), init.Height);
        init.PixelFormat.AsSpan(0, 16).CopyTo(header.AsSpan(4));
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(20), (uint)init.Name.Length);
        bytes.Write(header);
        bytes.Write(init.Name);
        RfbTightCapabilities? tight = init.Tight;
        if (tight is not null)
        {
            byte[] counts = new byte[8];
            BinaryPrimitives.WriteUInt16BigEndian(counts, (ushort)tight.ServerMessages.Count);
            BinaryPrimitives.WriteUInt16BigEndian(counts.AsSpan(2), (ushort)tight.ClientMessages.Count);
            BinaryPrimitives.WriteUInt16BigEndian(counts.AsSpan(4), (ushort)tight.Encodings.Count);
            bytes.Write(counts);
            foreach (RfbCapability item in tight.ServerMessages.Concat(tight.ClientMessages).Concat(tight.Encodings))
                bytes.Write(item.Raw);
        }
        await WriteAsync(output, bytes.ToArray(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one complete viewer message, type byte included, into an array that can be forwarded
    /// as is. Fixed-size messages are copied by their known lengths, and variable ones are
    /// length-checked first. For TightExtension, the decoded 32-bit code is returned alongside the
    /// bytes.
    /// </summary>
    public static async Task<RfbClientMessage> ReadClientMessageAsync(
        RfbInput input,
        int maxCutTextBytes,
        CancellationToken cancellationToken,
        long maxExtensionBytes = DefaultMaxExtensionBytes)
    {
        byte type = await input.ReadByteAsync(cancellationToken).ConfigureAwait(false);
        using var sink = new MemoryStream();
        sink.WriteByte(type);
        switch (type)
        {
            case ClientSetPixelFormat:
                // SetPixelFormat: 3 padding bytes plus a 16-byte pixel format, 20 bytes in all.
                await input.CopyToAsync(sink, 19, cancellationToken).ConfigureAwait(false);
                break;
            case ClientSetEncodings:
                // After the padding byte, the count is read in order to check it, so it has to be
                // written back into the sink by hand. At most 1024 encodings are allowed, at 4
                // bytes each.
                await input.CopyToAsync(sink, 1, cancellationToken).ConfigureAwait(false);
                ushort encodingCount = await input.ReadUInt16Async(cancellationToken).ConfigureAwait(false);
                if (encodingCount > 1024) throw new RfbProtocolException("인코딩 목록이 너무 깁니다.");
                sink.WriteByte((byte)(encodingCount >> 8));
                sink.WriteByte((byte)encodingCount);
                await input.CopyToAsync(sink, encodingCount * 4L, cancellationToken).ConfigureAwait(false);
                break;
            case ClientFramebufferUpdateRequest:
                // FramebufferUpdateRequest is 10 bytes in all; KeyEvent and PointerEvent below are
                // 8 and 6.
                await input.CopyToAsync(sink, 9, cancellationToken).ConfigureAwait(false);
                break;
            case ClientKeyEvent:
                await input.CopyToAsync(sink, 7, cancellationToken).ConfigureAwait(false);
                break;
            case ClientPointerEvent:
                await input.CopyToAsync(sink, 5, cancellationToken).ConfigureAwait(false);
                break;
            case ClientCutText:
                // Three padding bytes, then a length that is checked against maxCutTextBytes and
                // written back before the text is copied.
                await input.CopyToAsync(sink, 3, cancellationToken).ConfigureAwait(false);
                uint length = await input.ReadUInt32Async(cancellationToken).ConfigureAwait(false);
                if (length > maxCutTextBytes) throw new RfbProtocolException("클립보드 내용이 너무 큽니다.");
                sink.Write(UInt32(length));
                await input.CopyToAsync(sink, length, cancellationToken).ConfigureAwait(false);
                break;
            case TightExtension:
                // The extension case returns early so the code travels with the message; all other
                // types come back without one.
                uint code = await ReadExtensionCodeAsync(input, sink, cancellationToken).ConfigureAwait(false);
                await CopyClientExtensionBodyAsync(input, sink, code, maxCutTextBytes, maxExtensionBytes, cancellationToken).ConfigureAwait(false);
                return new RfbClientMessage(type, sink.ToArray(), code);
            default:
                // An unknown type has no known length, so reading cannot continue past it.
                throw new RfbProtocolException("모르는 뷰어 메시지입니다: " + type);
        }
        return new RfbClientMessage(type, sink.ToArray());
    }

    /// <summary>
    /// The 0xFC type byte has already been consumed, and the next three bytes form the low 24 bits
    /// of the code. Example: FC 00 01 02 gives 0xFC000102, FtFileListRequest. These three bytes are
    /// copied to the sink too.
    /// </summary>
    private static async ValueTask<uint> ReadExtensionCodeAsync(RfbInput input, MemoryStream sink, CancellationToken cancellationToken)
    {
        byte[] code = await input.ReadBytesAsync(3, cancellationToken).ConfigureAwait(false);
        sink.Write(code);
        return 0xFC00_0000 | ((uint)code[0] << 16) | ((uint)code[1] << 8) | code[2];
    }

    private static async Task CopyClientExtensionBodyAsync(
        RfbInput input, MemoryStream sink, uint code, int maxCutTextBytes, long maxExtensionBytes, CancellationToken cancellationToken)
    {
        // Copies each known client extension body by its layout: fixed byte counts for numeric
        // fields, and length-prefixed strings capped at MaxFtStringBytes (or maxCutTextBytes for
        // the clipboard). An unknown code throws because its size cannot be known.
        switch (code)
        {
            case FtCompressionSupportRequest: break;
            case FtFileListRequest:
                // One byte precedes the path string.
                await input.CopyToAsync(sink, 1, cancellationToken).ConfigureAwait(false);
                await CopyUtf8Async(input, sink, MaxFtStringBytes, cancellationToken).ConfigureAwait(false);
                break;
            case FtMd5Request:
                await CopyUtf8Async(input, sink, MaxFtStringBytes, cancellationToken).ConfigureAwait(false);
                await input.CopyToAsync(sink, 16, cancellationToken).ConfigureAwait(false);
                break;
            case FtUploadStartRequest:
                await CopyUtf8Async(input, sink, MaxFtStringBytes, cancellationToken).ConfigureAwait(false);
                await input.CopyToAsync(sink, 9, cancellationToken).ConfigureAwait(false);
                break;
            // Upload data uses the same 9-byte header block as the host's data replies, limited by
            // maxExtensionBytes.
            case FtUploadDataRequest: await CopyCompressedBlockAsync(input, sink, maxExtensionBytes, cancellationToken).ConfigureAwait(false); break;
            case FtUploadEndRequest: await input.CopyToAsync(sink, 10, cancellationToken).ConfigureAwait(false); break;
            case FtDownloadStartRequest:
                await CopyUtf8Async(input, sink, MaxFtStringBytes, cancellationToken).ConfigureAwait(false);
                await input.CopyToAsync(sink, 8, cancellationToken).ConfigureAwait(false);
                break;
            case FtDownloadDataRequest: await input.CopyToAsync(sink, 5, cancellationToken).ConfigureAwait(false); break;
            case FtMkdirRequest:
            case FtRemoveRequest:
            case FtDirSizeRequest:
                await CopyUtf8Async(input, sink, MaxFtStringBytes, cancellationToken).ConfigureAwait(false);
                break;
            case FtRenameRequest:
                await CopyUtf8Async(input, sink, MaxFtStringBytes, cancellationToken).ConfigureAwait(false);
                await CopyUtf8Async(input, sink, MaxFtStringBytes, cancellationToken).ConfigureAwait(false);
                break;
            case ClientCutTextUtf8: await CopyUtf8Async(input, sink, maxCutTextBytes, cancellationToken).ConfigureAwait(false); break;
            case EnableCutTextUtf8: break;
            default: throw new RfbProtocolException("모르는 뷰어 확장 메시지입니다: 0x" + code.ToString("X8"));
        }
    }

    private static async ValueTask CopyUtf8Async(
        RfbInput input, MemoryStream sink, long maxBytes, CancellationToken cancellationToken)
    {
        // The length is consumed in order to check it, so it is written back before the bytes,
        // which are copied as they are without decoding.
        uint length = await input.ReadUInt32Async(cancellationToken).ConfigureAwait(false);
        if (length > maxBytes) throw new RfbProtocolException("확장 메시지 문자열이 너무 깁니다.");
        sink.Write(UInt32(length));
        await input.CopyToAsync(sink, length, cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask CopyCompressedBlockAsync(
        RfbInput input, MemoryStream sink, long maxBytes, CancellationToken cancellationToken)
    {
        // Header byte 0 and bytes 5–8 are copied untouched. Bytes 1–4 hold the data length,
        // checked against maxBytes. Example: a 1 MiB block passes the 64 MiB default.
        byte[] header = await input.ReadBytesAsync(9, cancellationToken).ConfigureAwait(false);
        sink.Write(header);
        uint length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));
        if (length > maxBytes) throw new RfbProtocolException("파일전송 자료가 너무 큽니다.");
        await input.CopyToAsync(sink, length, cancellationToken).ConfigureAwait(false);
    }

    public static int[] ParseEncodings(byte[] setEncodings)
    {
        // Expects a whole SetEncodings message as produced by ReadClientMessageAsync: a 16-bit
        // count at offset 2, then signed 32-bit encodings from offset 4. Example: a count of 2
        // needs 12 bytes.
        int count = BinaryPrimitives.ReadUInt16BigEndian(setEncodings.AsSpan(2));
        int[] result = new int[count];
        for (int i = 0; i < count; i++) result[i] = BinaryPrimitives.ReadInt32BigEndian(setEncodings.AsSpan(4 + i * 4));
        return result;
    }

    public static byte[] BuildSetEncodings(IReadOnlyList<int> encodings)
    {
        // Inverse of ParseEncodings: a 4-byte header (padding byte left zero) plus 4 bytes per
        // encoding, with the count cast to 16 bits.
        byte[] bytes = new byte[4 + encodings.Count * 4];
        bytes[0] = ClientSetEncodings;
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), (ushort)encodings.Count);
        for (int i = 0; i < encodings.Count; i++) BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(4 + i * 4), encodings[i]);
        return bytes;
    }

    public static byte[] BuildSetPixelFormat(byte[] pixelFormat)
    {
        // Type byte, three zero padding bytes, then the first 16 bytes of pixelFormat at offset 4.
        byte[] bytes = new byte[20];
        bytes[0] = ClientSetPixelFormat;
        pixelFormat.AsSpan(0, 16).CopyTo(bytes.AsSpan(4));
        return bytes;
    }

    public static byte[] BuildFramebufferUpdateRequest(bool incremental, ushort x, ushort y, ushort width, ushort height)
    {
        // 10 bytes: type, incremental flag, then x, y, width and height as 16-bit big-endian
        // values at offsets 2, 4, 6 and 8.
        byte[] bytes = [ClientFramebufferUpdateRequest, (byte)(incremental ? 1 : 0), 0, 0, 0, 0, 0, 0, 0, 0];
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), x);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), y);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), width);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(8), height);
        return bytes;
    }

    public static byte[] BuildKeyEvent(bool down, uint key)
    {
        // 8 bytes: type, down flag, two zero padding bytes, then the 32-bit key at offset 4.
        byte[] bytes = [ClientKeyEvent, (byte)(down ? 1 : 0), 0, 0, 0, 0, 0, 0];
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), key);
        return bytes;
    }

    public static byte[] BuildPointerEvent(byte buttons, ushort x, ushort y)
    {
        // 6 bytes: type, button mask, then x and y.
        byte[] bytes = [ClientPointerEvent, buttons, 0, 0, 0, 0];
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), x);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), y);
        return bytes;
    }

    public static byte[] BuildRectHeader(ushort x, ushort y, ushort width, ushort height, int encoding)
    {
        // 12 bytes, with the encoding written as a signed 32-bit value so negative
        // pseudo-encodings survive the round trip.
        byte[] bytes = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, x);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), y);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), width);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), height);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(8), encoding);
        return bytes;
    }

    public static byte[] BuildFramebufferUpdateHeader(ushort rectangles)
    {
        // Type, one padding byte, then the 16-bit rectangle count.
        byte[] bytes = [ServerFramebufferUpdate, 0, 0, 0];
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), rectangles);
        return bytes;
    }

    /// <summary>
    /// Reads one rectangle, header and body, appending to a sink that may already hold earlier
    /// parts. maxBytes limits the sink's total length, not just this rectangle. The body size is
    /// derived from the encoding and the pixel format, and encodings without a case throw.
    /// </summary>
    public static async Task<RfbRectHeader> ReadRectAsync(
        RfbInput input,
        RfbPixelFormat format,
        MemoryStream sink,
        long maxBytes,
        CancellationToken cancellationToken)
    {
        byte[] header = await input.ReadBytesAsync(12, cancellationToken).ConfigureAwait(false);
        sink.Write(header);
        var rect = new RfbRectHeader(
            BinaryPrimitives.ReadUInt16BigEndian(header),
            BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)),
            BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)),
            BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(6)),
            BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8)));
        int pixel = format.BytesPerPixel;
        // Computed as long, so 65535 × 65535 does not overflow int.
        long count = (long)rect.Width * rect.Height;
        switch (rect.Encoding)
        {
            case EncodingRaw:
                // Raw: width × height × bytes per pixel. Example: 100 × 50 at 4 bytes is 20000.
                await CopyChecked(input, sink, count * pixel).ConfigureAwait(false);
                break;
            case EncodingCopyRect:
                // CopyRect: the source x and y, 4 bytes.
                await CopyChecked(input, sink, 4).ConfigureAwait(false);
                break;
            case EncodingRre:
            case EncodingCoRre:
                // RRE and CoRRE: a 4-byte subrect count (written back), a background pixel, then
                // for each subrect a pixel plus 8 bytes (RRE) or 4 bytes (CoRRE). Example: 4-byte
                // pixels and 3 RRE subrects give 4 + 3 × 12 = 40 bytes.
                uint subrectangles = await input.ReadUInt32Async(cancellationToken).ConfigureAwait(false);
                sink.Write(UInt32(subrectangles));
                await CopyChecked(input, sink, pixel + subrectangles * (pixel + (rect.Encoding == EncodingRre ? 8 : 4))).ConfigureAwait(false);
                break;
            case EncodingHextile:
                await ReadHextileAsync(input, rect, pixel, sink, maxBytes, cancellationToken).ConfigureAwait(false);
                break;
            case EncodingTight:
                await ReadTightAsync(input, rect, format, sink, maxBytes, cancellationToken).ConfigureAwait(false);
                break;
            // These pseudo-encodings have no body; only the header is copied.
            case EncodingDesktopSize or EncodingLastRect or EncodingPointerPos:
                break;
            case EncodingRichCursor:
                // Rich cursor: pixel data, then a 1-bit mask whose rows are padded to whole bytes.
                // Example: 10 × 4 at 4 bytes gives 160 + 2 × 4 = 168. An empty cursor carries no
                // body.
                if (count > 0)
                    await CopyChecked(input, sink, count * pixel + ((rect.Width + 7L) / 8) * rect.Height).ConfigureAwait(false);
                break;
            case EncodingXCursor:
                // X cursor: two 3-byte colours, then two 1-bit bitmaps with rows padded to whole
                // bytes. Example: 10 × 4 gives 6 + 2 × 2 × 4 = 22.
                if (count > 0)
                    await CopyChecked(input, sink, 6 + 2 * ((rect.Width + 7L) / 8) * rect.Height).ConfigureAwait(false);
                break;
            default:
                throw new RfbProtocolException("요청하지 않은 화면 인코딩입니다: " + rect.Encoding);
        }

        // Rejects negative sizes, and any size that would push the sink beyond maxBytes, before
        // copying anything.
        async ValueTask CopyChecked(RfbInput source, MemoryStream target, long bytes)
        {
            if (bytes < 0 || target.Length + bytes > maxBytes)
                throw new RfbProtocolException("화면 사각형이 너무 큽니다.");
            await source.CopyToAsync(target, bytes, cancellationToken).ConfigureAwait(false);
        }
        return rect;
    }

    /// <summary>
    /// Walks the rectangle in 16 × 16 tiles, row by row, with edge tiles shrunk. Example: a width
    /// of 40 gives tiles 16, 16 and 8 wide. Each tile starts with a mask byte that selects what
    /// follows.
    /// </summary>
    private static async Task ReadHextileAsync(
        RfbInput input, RfbRectHeader rect, int pixel, MemoryStream sink, long maxBytes, CancellationToken cancellationToken)
    {
        const byte Raw = 1, Background = 2, Foreground = 4, AnySubrects = 8, SubrectsColored = 16;
        for (int y = 0; y < rect.Height; y += 16)
        {
            int tileHeight = Math.Min(16, rect.Height - y);
            for (int x = 0; x < rect.Width; x += 16)
            {
                int tileWidth = Math.Min(16, rect.Width - x);
                byte mask = await input.CopyByteAsync(sink, cancellationToken).ConfigureAwait(false);
                long bytes;
                if ((mask & Raw) != 0)
                {
                    // A raw tile is every pixel of the tile; the other mask bits are then ignored.
                    bytes = (long)tileWidth * tileHeight * pixel;
                }
                else
                {
                    // Optional background and foreground pixels come first. When subrects follow,
                    // those pixels are copied first so the count byte is read in order. The
                    // remaining size is then count × 2, or count × (pixel + 2) when each subrect
                    // carries a colour. Example: 5 coloured subrects at 4 bytes give 30.
                    bytes = ((mask & Background) == 0 ? 0 : pixel) + ((mask & Foreground) == 0 ? 0 : pixel);
                    if ((mask & AnySubrects) != 0)
                    {
                        if (bytes > 0) await input.CopyToAsync(sink, bytes, cancellationToken).ConfigureAwait(false);
                        byte subrectangles = await input.CopyByteAsync(sink, cancellationToken).ConfigureAwait(false);
                        bytes = subrectangles * ((mask & SubrectsColored) == 0 ? 2L : pixel + 2L);
                    }
                }
                // A mask of 0 yields 0 bytes, so the tile adds nothing past its mask byte.
                if (sink.Length + bytes > maxBytes) throw new RfbProtocolException("화면 사각형이 너무 큽니다.");
                await input.CopyToAsync(sink, bytes, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static async Task ReadTightAsync(
        RfbInput input, RfbRectHeader rect, RfbPixelFormat format, MemoryStream sink, long maxBytes,
        CancellationToken cancellationToken)
    {
        // Tight compact length: 1 to 3 bytes, each giving 7 bits with the high bit meaning another
        // byte follows; a third byte contributes all 8 bits. Example: 0x90 0x4E gives 0x10 + (0x4E
        // << 7) = 10000. The data is copied only after the limit check.
        async ValueTask CopyLength()
        {
            int length = await input.CopyByteAsync(sink, cancellationToken).ConfigureAwait(false);
            long value = length & 0x7F;
            if ((length & 0x80) != 0)
            {
                int second = await input.CopyByteAsync(sink, cancellationToken).ConfigureAwait(false);
                value |= (long)(second & 0x7F) << 7;
                if ((second & 0x80) != 0)
                    value |= (long)(await input.CopyByteAsync(sink, cancellationToken).ConfigureAwait(false)) << 14;
            }
            if (sink.Length + value > maxBytes) throw new RfbProtocolException("화면 사각형이 너무 큽니다.");
            await input.CopyToAsync(sink, value, cancellationToken).ConfigureAwait(false);
        }

        // Only the high nibble of the control byte selects the compression type; the low nibble is
        // copied but not used here.
        int control = await input.CopyByteAsync(sink, cancellationToken).ConfigureAwait(false) >> 4;
        int tightPixel = format.TightPixelBytes;
        // Fill: a single Tight pixel is the whole body.
        if (control == 8)
        {
            await input.CopyToAsync(sink, tightPixel, cancellationToken).ConfigureAwait(false);
            return;
        }
        // Types 9 and 10: a compact length, then that many bytes.
        if (control is 9 or 10)
        {
            await CopyLength().ConfigureAwait(false);
            return;
        }
        // Types 0–7 are basic compression. When the 4 bit of the nibble is set, an explicit filter
        // byte follows.
        if (control > 7) throw new RfbProtocolException("Tight 압축 형식이 올바르지 않습니다.");

        int bitsPerPixel = tightPixel * 8;
        if ((control & 4) != 0)
        {
            byte filter = await input.CopyByteAsync(sink, cancellationToken).ConfigureAwait(false);
            switch (filter)
            {
                case 0: break;
                case 1:
                    // Palette: the count byte holds the number of colours minus one, then the
                    // palette follows. Two colours pack each pixel into 1 bit; more colours use 8
                    // bits.
                    int colours = await input.CopyByteAsync(sink, cancellationToken).ConfigureAwait(false) + 1;
                    await input.CopyToAsync(sink, colours * tightPixel, cancellationToken).ConfigureAwait(false);
                    bitsPerPixel = colours == 2 ? 1 : 8;
                    break;
                case 2: break;
                default:
                    throw new RfbProtocolException("Tight 필터가 올바르지 않습니다.");
            }
        }
        // The uncompressed size is bits per row rounded up to whole bytes, times the height.
        // Example: width 10 with a 2-colour palette gives (10 + 7) / 8 = 2 bytes per row; at
        // height 5 that is 10 bytes, under 12, so the data is copied raw. Otherwise a compact
        // length precedes compressed data.
        long uncompressed = (((long)rect.Width * bitsPerPixel) + 7) / 8 * rect.Height;
        if (uncompressed < TightMinToCompress)
            await input.CopyToAsync(sink, uncompressed, cancellationToken).ConfigureAwait(false);
        else
            await CopyLength().ConfigureAwait(false);
    }

    /// <summary>
    /// The caller has already read the type byte and passes it in; it is put back at the head of
    /// the sink, so the result is the complete message. FramebufferUpdate (0) has no case and
    /// reaches the default throw; its rectangles are read with ReadRectAsync.
    /// </summary>
    public static async Task<byte[]> ReadServerMessageBodyAsync(
        RfbInput input,
        byte type,
        int maxCutTextBytes,
        CancellationToken cancellationToken,
        long maxExtensionBytes = DefaultMaxExtensionBytes)
    {
        using var sink = new MemoryStream();
        sink.WriteByte(type);
        switch (type)
        {
            case ServerSetColourMapEntries:
                // Padding, first colour, then the count at offset 3, followed by 6 bytes per
                // colour. Example: 256 colours take 1536 bytes.
                byte[] header = await input.ReadBytesAsync(5, cancellationToken).ConfigureAwait(false);
                sink.Write(header);
                ushort colours = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(3));
                await input.CopyToAsync(sink, colours * 6L, cancellationToken).ConfigureAwait(false);
                break;
            case ServerBell:
                break;
            case ServerCutText:
                // Same layout as the viewer's CutText: padding, a checked length written back,
                // then the text.
                await input.CopyToAsync(sink, 3, cancellationToken).ConfigureAwait(false);
                uint length = await input.ReadUInt32Async(cancellationToken).ConfigureAwait(false);
                if (length > maxCutTextBytes) throw new RfbProtocolException("클립보드 내용이 너무 큽니다.");
                sink.Write(UInt32(length));
                await input.CopyToAsync(sink, length, cancellationToken).ConfigureAwait(false);
                break;
            case TightExtension:
                uint code = await ReadExtensionCodeAsync(input, sink, cancellationToken).ConfigureAwait(false);
                await CopyServerExtensionBodyAsync(input, sink, code, maxCutTextBytes, maxExtensionBytes, cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw new RfbProtocolException("모르는 서버 메시지입니다: " + type);
        }
        return sink.ToArray();
    }

    /// <summary>
    /// Because 252 is 0xFC, the first four message bytes read big-endian are exactly the extension
    /// code. Example: FC 00 01 03 gives FtFileListReply. Non-extension or too-short messages give
    /// 0, which is not an extension code.
    /// </summary>
    public static uint ServerExtensionCode(byte[] message) =>
        message.Length >= 4 && message[0] == TightExtension
            ? BinaryPrimitives.ReadUInt32BigEndian(message)
            : 0;

    private static async Task CopyServerExtensionBodyAsync(
        RfbInput input, MemoryStream sink, uint code, int maxCutTextBytes, long maxExtensionBytes, CancellationToken cancellationToken)
    {
        // File-list and download-data replies share the 9-byte header block. Several replies carry
        // only their code. Download end has 9 fixed bytes and dir size has 8. The failure reply
        // and the clipboard carry a length-prefixed string. Unknown codes throw.
        switch (code)
        {
            case FtCompressionSupportReply: await input.CopyToAsync(sink, 1, cancellationToken).ConfigureAwait(false); break;
            case FtFileListReply:
            case FtDownloadDataReply:
                await CopyCompressedBlockAsync(input, sink, maxExtensionBytes, cancellationToken).ConfigureAwait(false);
                break;
            case FtMd5Reply: await input.CopyToAsync(sink, 16, cancellationToken).ConfigureAwait(false); break;
            case FtUploadStartReply:
            case FtUploadDataReply:
            case FtUploadEndReply:
            case FtDownloadStartReply:
            case FtMkdirReply:
            case FtRemoveReply:
            case FtRenameReply:
                break;
            case FtDownloadEndReply: await input.CopyToAsync(sink, 9, cancellationToken).ConfigureAwait(false); break;
            case FtDirSizeReply: await input.CopyToAsync(sink, 8, cancellationToken).ConfigureAwait(false); break;
            case FtLastRequestFailedReply:
                await CopyUtf8Async(input, sink, MaxFtStringBytes, cancellationToken).ConfigureAwait(false);
                break;
            case ServerCutTextUtf8: await CopyUtf8Async(input, sink, maxCutTextBytes, cancellationToken).ConfigureAwait(false); break;
            default: throw new RfbProtocolException("모르는 서버 확장 메시지입니다: 0x" + code.ToString("X8"));
        }
    }
}
