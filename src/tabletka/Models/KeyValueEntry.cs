using System.Text.Json.Serialization;

namespace tabletka.Models;

/// <summary>A key and its value, sent as a relay payload.</summary>
public sealed record KeyValueEntry<TKey, TValue>(
    [property: JsonPropertyName("key")] TKey Key,
    [property: JsonPropertyName("value")] TValue Value);
