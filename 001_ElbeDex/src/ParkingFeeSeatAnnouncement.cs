/*
 * Seat-facing notice of whether a parking fee is due, with its amount and text.
 */
namespace ElbeDex;

public sealed record ParkingFeeSeatAnnouncement(bool Due, int Amount, string Text);
