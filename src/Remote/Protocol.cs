/*
 * Defines the JSON message shapes of the remote protocol (slot state, commands, errors and
 * acknowledgements) and one shared serializer setup for all of them. Each message type presets its
 * own Type string, so "state", "error" and "ack" appear without the sender setting them. Property
 * names go out in camelCase and null properties are left out.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solnevex.Remote;

public sealed class SlotState
{
    public int Index { get; set; }
    public bool HasClip { get; set; }
    public string Label { get; set; } = "";
    public string ColorHex { get; set; } = "";
}

public sealed class SoundboardState
{
    public string Type { get; set; } = "state";
    public List<SlotState> Slots { get; set; } = new();
    /// <summary>
    /// Null when no slot is recording; the serializer then omits the property entirely rather than
    /// writing null.
    /// </summary>
    public int? RecordingSlot { get; set; }
    public int? PlayingSlot { get; set; }
    public double? PlayingDurationMs { get; set; }
    public string ServerVersion { get; set; } = "1.0";
}

public sealed class RemoteCommand
{
    public string Type { get; set; } = "";
    /// <summary>
    /// Nullable so a command sent without a slot deserializes with Slot as null.
    /// </summary>
    public int? Slot { get; set; }
}

public sealed class ErrorMessage
{
    public string Type { get; set; } = "error";
    public string Message { get; set; } = "";
    public string Command { get; set; } = "";
}

public sealed class AckMessage
{
    public string Type { get; set; } = "ack";
    public string Command { get; set; } = "";
    public int? Slot { get; set; }
}

public static class Protocol
{
    /// <summary>
    /// For example PlayingDurationMs is written as "playingDurationMs". Name matching is
    /// case-sensitive by default, so incoming JSON must use camelCase names to fill properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize<T>(T obj) => JsonSerializer.Serialize(obj, Options);
    /// <summary>
    /// Returns null when the JSON is the literal null, and throws JsonException on malformed input.
    /// </summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
