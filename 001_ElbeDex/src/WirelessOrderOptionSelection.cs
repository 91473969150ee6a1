/*
 * An immutable record pairing a group id with a product and a quantity.
 */
namespace ElbeDex;

public sealed record WirelessOrderOptionSelection(string GroupId, string ProductId, int Quantity);
