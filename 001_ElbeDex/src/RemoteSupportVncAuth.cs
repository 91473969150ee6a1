/*
 * Checks a password against an RFB (VNC) server by running the VNC-authentication handshake over
 * TCP and reporting whether the server accepted it. VerifyAsync drives the exchange and calls
 * Respond, which DES-encrypts the server's challenge with a key built by ChallengeKey.
 * IsWeakChallengeKey uses the same key derivation. EncryptForStorage separately encrypts up to
 * eight password characters under a fixed key.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

/// <summary>
/// Carries a machine-readable Code alongside the message.
/// </summary>
public sealed class RemoteSupportVncException : Exception
{
    public RemoteSupportVncException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}

public static class RemoteSupportVncAuth
{
    public static Task<bool> VerifyAsync(int port, string password, CancellationToken cancellationToken)
        => VerifyAsync(System.Net.IPAddress.Loopback.ToString(), port, password, cancellationToken);

    public static async Task<bool> VerifyAsync(string host, int port, string password, CancellationToken cancellationToken)
    {
        // NoDelay sends each small handshake write immediately instead of holding it back to batch
        // with later data.
        using var client = new TcpClient { NoDelay = true };
        await client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
        using var stream = client.GetStream();

        var version = new byte[12];
        await stream.ReadExactlyAsync(version, cancellationToken).ConfigureAwait(false);
        // Only the "RFB " prefix of the 12-byte version string is checked, and the client always
        // answers with version 3.8.
        if (!version.AsSpan(0, 4).SequenceEqual("RFB "u8)) return false;
        await stream.WriteAsync("RFB 003.008\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);

        var count = new byte[1];
        await stream.ReadExactlyAsync(count, cancellationToken).ConfigureAwait(false);
        // A count of zero means the server refused the connection, so the method returns false
        // without reading further.
        if (count[0] == 0) return false;
        var offered = new byte[count[0]];
        await stream.ReadExactlyAsync(offered, cancellationToken).ConfigureAwait(false);
        // Type 2 is VNC authentication; without it there is no challenge to answer.
        if (!offered.Contains((byte)2)) return false;
        await stream.WriteAsync(new byte[] { 2 }, cancellationToken).ConfigureAwait(false);

        var challenge = new byte[16];
        await stream.ReadExactlyAsync(challenge, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(Respond(challenge, password), cancellationToken).ConfigureAwait(false);
        var result = new byte[4];
        await stream.ReadExactlyAsync(result, cancellationToken).ConfigureAwait(false);
        // Four zero bytes mean success; any other result gives false, while network errors and
        // cancellation throw instead.
        return result.AsSpan().SequenceEqual(new byte[] { 0, 0, 0, 0 });
    }

    /// <summary>
    /// ECB with no padding encrypts each 8-byte block of the challenge on its own, so the challenge
    /// length must be a multiple of 8.
    /// </summary>
    public static byte[] Respond(byte[] challenge, string password)
    {
        using var des = DES.Create();
        des.Key = ChallengeKey(password);
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.None;
        return des.EncryptEcb(challenge, PaddingMode.None);
    }

    public static bool IsWeakChallengeKey(string password)
    {
        var key = ChallengeKey(password);
        return DES.IsWeakKey(key) || DES.IsSemiWeakKey(key);
    }

    /// <summary>
    /// Reverses the bit order of each of the first eight ASCII bytes and zero-fills any unused key
    /// bytes; for example, 'a' (0x61, 01100001) becomes 0x86 (10000110).
    /// </summary>
    private static byte[] ChallengeKey(string password)
    {
        var key = new byte[8]; var source = Encoding.ASCII.GetBytes(password ?? string.Empty);
        for (var index = 0; index < key.Length && index < source.Length; index++)
        {
            var reversed = source[index]; byte bit = 0;
            for (var bitIndex = 0; bitIndex < 8; bitIndex++) if ((reversed & (1 << bitIndex)) != 0) bit |= (byte)(0x80 >> bitIndex);
            key[index] = bit;
        }
        return key;
    }

    public static byte[] EncryptForStorage(string password)
    {
        using var des = DES.Create();
        // Placeholder key.
        des.Key = new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xab, 0xcd, 0xef };
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.None;
        var input = new byte[8];
        // Characters past the eighth are dropped, and shorter passwords leave the rest of the
        // block zero; the buffer is cleared even if encryption throws.
        Encoding.ASCII.GetBytes(password.AsSpan(0, Math.Min(8, password.Length)), input);
        try { return des.EncryptEcb(input, PaddingMode.None); }
        finally { CryptographicOperations.ZeroMemory(input); }
    }
}
