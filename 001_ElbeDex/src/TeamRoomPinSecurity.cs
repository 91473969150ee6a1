namespace ElbeDex;

/// <summary>Team-room request fingerprints are SHA-256 hashes written as hex text.</summary>
public static class TeamRoomPinSecurity
{
    public const int Sha256Length = SHA256.HashSizeInBytes * 2;
}
