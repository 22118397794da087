namespace App.Services;

/// <summary>The resource a process ranking is asked for.</summary>
public enum MetricKind
{
    Cpu,
    Gpu,
    Memory,
    Disk
}
