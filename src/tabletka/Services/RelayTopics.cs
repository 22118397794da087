namespace tabletka.Services;

/// <summary>
/// Kinds and topics of the relay envelopes that RelaySyncService itself sends and reads.
/// </summary>
public static class RelayTopics
{
    /// <summary>Kind and topic of the keep-alive sent every 22 seconds.</summary>
    public const string PresenceHeartbeat = "presence.heartbeat";

    /// <summary>Kind of the server's presence notice; its payload says whether the phone is online.</summary>
    public const string PresenceUpdate = "presence.update";

    /// <summary>Kind of a reply to a request; the envelope id is the request's id.</summary>
    public const string RpcGetResponse = "rpc.get.response";

    /// <summary>Topic of a reply to a request.</summary>
    public const string SendMessage = "send.message";
}
