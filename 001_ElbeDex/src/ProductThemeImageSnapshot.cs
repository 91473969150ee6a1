/*
 * Holds one theme image: layout, path, file name, base64 data, content type and prompt.
 */
namespace ElbeDex;

public sealed record ProductThemeImageSnapshot(
    string Layout,
    string ImagePath,
    string ImageFileName,
    string ImageBase64,
    string ContentType = "image/png",
    string GeneratedAtUtc = "",
    string Prompt = "");
