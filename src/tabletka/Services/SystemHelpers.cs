using System;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using App.Services;

namespace tabletka.Services;

/// <summary>Process-level helpers: memory use and trimming, and the shared HTTP client.</summary>
public static class SystemHelpers
{
    private static int _trimScheduled;

    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimumSize, IntPtr maximumSize);

    /// <summary>The process's working set in megabytes.</summary>
    public static double GetWorkingSetMegabytes()
    {
        using var process = Process.GetCurrentProcess();
        return process.WorkingSet64 / 1048576.0;
    }

    /// <summary>
    /// Collects garbage and hands unused pages back to the system. An aggressive trim also
    /// compacts the large object heap.
    /// </summary>
    public static void TrimMemory(bool aggressive)
    {
        try
        {
            if (aggressive)
            {
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
            }
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: false);

            using var process = Process.GetCurrentProcess();
            SetProcessWorkingSetSize(process.Handle, new IntPtr(-1), new IntPtr(-1));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Trims once, a few seconds after start-up, when the first views are built. Further calls
    /// while that trim is pending do nothing.
    /// </summary>
    public static void ScheduleTrim()
    {
        if (System.Threading.Interlocked.Exchange(ref _trimScheduled, 1) != 0) return;
        _ = Task.Delay(TimeSpan.FromSeconds(8)).ContinueWith(_ =>
        {
            TrimMemory(false);
            System.Threading.Interlocked.Exchange(ref _trimScheduled, 0);
        }, TaskScheduler.Default);
    }

    /// <summary>The program's shared HTTP client.</summary>
    public static HttpClient SharedHttpClient() => HttpClientProvider.GetShared();
}
