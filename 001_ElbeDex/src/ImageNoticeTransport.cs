namespace ElbeDex;

/// <summary>
/// Transfer rules shared by the DB server and central server image notice downloads: bounded
/// body reads, the manifest's text decoding, ETag formatting and status failures.
/// </summary>
public static class ImageNoticeTransport
{
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Quotes a version as a strong ETag; a value that is already an entity tag is kept.
    /// </summary>
    public static string FormatETag(string version)
    {
        var text = (version ?? string.Empty).Trim();
        return text.StartsWith('"') || text.StartsWith("W/\"", StringComparison.Ordinal)
            ? text
            : "\"" + text.Replace("\"", string.Empty, StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// The manifest is UTF-8 JSON text; a byte order mark is dropped and invalid bytes are
    /// rejected.
    /// </summary>
    public static string DecodeManifest(byte[] body)
    {
        ArgumentNullException.ThrowIfNull(body);
        var span = body.AsSpan();
        if (span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            span = span[3..];
        }

        try
        {
            return StrictUtf8.GetString(span);
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidDataException("이미지 공지 매니페스트가 UTF-8 텍스트가 아닙니다.", ex);
        }
    }

    public static HttpRequestException StatusFailure(HttpStatusCode status, string what)
        => new($"{what} 요청이 HTTP {(int)status}로 실패했습니다.", null, status);

    /// <summary>
    /// Rejects a declared Content-Length above the limit before the body is opened.
    /// </summary>
    public static void EnsureDeclaredLengthWithin(long? declaredLength, long maximumBytes)
    {
        if (declaredLength is { } length && length > maximumBytes)
        {
            throw new InvalidDataException($"이미지 공지 응답이 너무 큽니다. ({length:N0} > {maximumBytes:N0} bytes)");
        }
    }

    /// <summary>
    /// Reads the stream to its end and fails as soon as more than maximumBytes arrive.
    /// </summary>
    public static byte[] ReadBounded(Stream stream, long maximumBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        while (true)
        {
            var read = stream.ReadAsync(chunk, cancellationToken).AsTask().GetAwaiter().GetResult();
            if (read <= 0)
            {
                return buffer.ToArray();
            }

            if (buffer.Length + read > maximumBytes)
            {
                throw new InvalidDataException($"이미지 공지 응답이 {maximumBytes:N0} bytes를 넘었습니다.");
            }

            buffer.Write(chunk, 0, read);
        }
    }
}
