/*
 * OpenAI key records: a view with a flag and a preview, plus an update request.
 */
namespace ElbeDex;

public sealed record CentralOpenAiSettingsViewSnapshot(
    bool ApiKeyConfigured,
    string ApiKeyPreview,
    string UpdatedAtUtc);

public sealed record CentralOpenAiSettingsUpdateRequest(
    string ApiKey);
