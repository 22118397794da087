namespace tabletka.Models;

/// <summary>A server watched by the ServerPulse module; SshTarget is empty when none is set.</summary>
public sealed class ServerNodeEntry
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string SshTarget { get; set; } = string.Empty;
}
