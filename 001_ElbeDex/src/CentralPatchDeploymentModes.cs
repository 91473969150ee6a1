/*
 * Maps free-form deployment-mode text, including the two Korean words, to one of two constants;
 * null, blank or unrecognized text falls back to manual.
 */
namespace ElbeDex;

public static class CentralPatchDeploymentModes
{
    public const string Manual = "manual";
    public const string Automatic = "automatic";

    public static string Normalize(string? mode)
    {
        return (mode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "auto" => Automatic,
            "automatic" => Automatic,
            "자동" => Automatic,
            "수동" => Manual,
            _ => Manual,
        };
    }
}
