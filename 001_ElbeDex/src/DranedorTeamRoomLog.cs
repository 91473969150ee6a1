/*
 * Immutable entry pairing a timestamp and text with the actor who wrote it.
 */
namespace ElbeDex;
public sealed record DranedorTeamRoomLog(DateTime Time, string Text, string Actor);
