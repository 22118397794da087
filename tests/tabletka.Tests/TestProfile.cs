using System.Runtime.CompilerServices;

// The services under test keep process-wide state (settings, language, data folders), so the
// test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace tabletka.Tests;

/// <summary>
/// Points the per-user data and config folders at a fresh temp folder before any service reads
/// them, so tests never touch the real profile.
/// </summary>
internal static class TestProfile
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "tabletka-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // The folders must exist: a missing one reads as an empty path.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }
}
