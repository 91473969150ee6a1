/*
 * Pairs a manifest reply kind with its JSON text; the shared NotModified and NotSupported replies
 * carry empty text.
 */
using System.Text.Json.Nodes;

namespace PcCafeMonitorAgent;

internal sealed record ImageNoticeManifestReply(ImageNoticeReplyKind Kind, string Json)
{
    public static ImageNoticeManifestReply NotModified { get; } =
        new(ImageNoticeReplyKind.NotModified, string.Empty);

    public static ImageNoticeManifestReply NotSupported { get; } =
        new(ImageNoticeReplyKind.NotSupported, string.Empty);
}
