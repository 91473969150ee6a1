namespace ElbeDex;

/// <summary>
/// Result of asking the central server for the manifest: its JSON when Kind is Manifest, and
/// the ETag the server sent.
/// </summary>
public sealed record ImageNoticeManifestFetch(ImageNoticeFetchKind Kind, string Json, string ETag);
