/*
 * Checks RelayEnvelope against the JSON options the relay sync uses. Names go out camel-cased, and
 * an absent payload is written as an empty object and read back as one.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using tabletka.Models;
using Xunit;

namespace tabletka.Tests;

public class RelayModelsTests
{
    // The options RelaySyncService sends and reads envelopes with.
    private static readonly JsonSerializerOptions RelayOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    [Fact]
    public void Envelope_WithoutPayload_GoesOutAsCamelCaseWithAnEmptyObject()
    {
        // The heartbeat sets no payload; it must still serialize.
        var heartbeat = new RelayEnvelope { Id = "1", Kind = "presence", Topic = "presence", Ts = 5, Device = "pc" };

        var json = JsonSerializer.Serialize(heartbeat, RelayOptions);

        Assert.Equal("{\"id\":\"1\",\"kind\":\"presence\",\"topic\":\"presence\",\"ts\":5,\"device\":\"pc\",\"payload\":{}}", json);
    }

    [Fact]
    public void Envelope_ReceivedWithoutPayload_ReadsAsAnObjectWithNoProperties()
    {
        // Only kind is sent. TryGetProperty throws unless Payload is a JSON object, so this also
        // shows that the default payload is an object.
        var envelope = JsonSerializer.Deserialize<RelayEnvelope>("{\"kind\":\"presence.update\"}", RelayOptions)!;

        Assert.Equal("presence.update", envelope.Kind);
        Assert.False(envelope.Payload.TryGetProperty("android", out _));
    }
}
