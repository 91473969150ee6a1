using System.Text.Json.Serialization;

namespace ElbeDex;

// One rule per team-room event.
public sealed record TeamRoomTtsRule(
    string Kind,
    [property:JsonPropertyName("counterEnabled")]bool CounterEnabled=false,
    [property:JsonPropertyName("counterTemplate")]string CounterTemplate="",
    [property:JsonPropertyName("clientEnabled")]bool ClientEnabled=false,
    [property:JsonPropertyName("clientTemplate")]string ClientTemplate="");
