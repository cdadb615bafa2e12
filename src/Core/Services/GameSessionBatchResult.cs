/*
 * Carries three counts for a batch of game sessions, mapped to the JSON keys "received",
 * "processed" and "skipped".
 */
using System.Text.Json.Serialization;

namespace mimeNo.Core.Services;

public sealed class GameSessionBatchResult
{
    [JsonPropertyName("received")] public int Received { get; set; }
    [JsonPropertyName("processed")] public int Processed { get; set; }
    [JsonPropertyName("skipped")] public int Skipped { get; set; }
}
