/*
 * Builds a short "top processes" list for one resource kind (processor time, GPU counters, working
 * set, or thread and handle counts) plus a matching header line. GetTopProcessesAsync is the
 * single entry point and dispatches to one private view per kind. Each view reads the live process
 * table, turns every readable process into a ProcessEntry with a display caption and a numeric
 * score, then sorts on fnj() descending and keeps the first count. The views share no state, so
 * concurrent calls do not interfere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace App.Services;

public static class ProcessResourceReport
{
    /// <summary>
    /// Joins a text from UiStrings with a localized text for the given kind; any kind other than
    /// Cpu, Gpu or Memory gets the default header.
    /// </summary>
    public static string MetricHeader(MetricKind kind)
    {
        string header;
        switch (kind)
        {
            case MetricKind.Cpu:
                header = Resources.UiStrings.iap() + tabletka.Services.LocalizationService.T(Resources.UiStrings.iaq());
                break;
            case MetricKind.Gpu:
                header = Resources.UiStrings.iar() + tabletka.Services.LocalizationService.T(Resources.UiStrings.ias());
                break;
            case MetricKind.Memory:
                header = Resources.UiStrings.iat() + tabletka.Services.LocalizationService.T(Resources.UiStrings.iau());
                break;
            default:
                header = Resources.UiStrings.hel() + tabletka.Services.LocalizationService.T(Resources.UiStrings.iav());
                break;
        }
        return header;
    }

    /// <summary>
    /// Runs on the thread pool. Every view skips Ids up to 4, and any exception escaping a view
    /// yields an empty list instead of a fault. The Cpu and Gpu views take at least the sampling
    /// delay.
    /// </summary>
    public static async Task<List<ProcessEntry>> GetTopProcessesAsync(MetricKind kind, int count = 5)
    {
        // The body is moved onto the thread pool because the Gpu view blocks its thread with
        // Thread.Sleep and every view walks the whole process table.
        return await Task.Run(async () =>
        {
            try
            {
                switch (kind)
                {
                    case MetricKind.Gpu:
                        return GetTopGpuProcesses(count);
                    case MetricKind.Memory:
                        return GetTopMemoryProcesses(count);
                    case MetricKind.Cpu:
                        return await GetTopCpuProcessesAsync(count);
                    // Every kind that is not Gpu, Memory or Cpu falls through to the
                    // thread-and-handle view.
                    default:
                        return GetTopHandleProcesses(count);
                }
            }
            catch
            {
                // This list is also what comes back from a view that throws, so callers cannot
                // tell a failure from an empty result.
                return new List<ProcessEntry>();
            }
        });
    }

    /// <summary>
    /// Takes two snapshots of TotalProcessorTime about 260 ms apart and turns the difference into a
    /// share of the whole machine's processor capacity.
    /// </summary>
    private static async Task<List<ProcessEntry>> GetTopCpuProcessesAsync(int count)
    {
        // Keyed by process Id, and the name is stored here so the entry uses the name read in the
        // first pass.
        Dictionary<int, (string Name, TimeSpan CpuTime)> firstSample = new Dictionary<int, (string, TimeSpan)>();
        DateTime sampleStart = DateTime.UtcNow;
        Process[] processes = Process.GetProcesses();
        foreach (Process process in processes)
        {
            // Each Process is disposed after use; one that has exited or denies access throws and
            // is skipped by the empty catch.
            using (process)
            {
                try
                {
                    if (process.Id > 4)
                    {
                        firstSample[process.Id] = (process.ProcessName, process.TotalProcessorTime);
                    }
                }
                catch
                {
                }
            }
        }
        await Task.Delay(260);
        // The floor of 1 ms keeps the division below from ever dividing by zero, even if the clock
        // does not move.
        double elapsedMs = Math.Max(1.0, (DateTime.UtcNow - sampleStart).TotalMilliseconds);
        // Dividing by the core count scales the result so that 100 means all cores are busy, not
        // one core.
        int coreCount = Math.Max(1, Environment.ProcessorCount);
        List<ProcessEntry> list = new List<ProcessEntry>();
        processes = Process.GetProcesses();
        foreach (Process process2 in processes)
        {
            using (process2)
            {
                try
                {
                    // A process that started between the two snapshots has no baseline and is left
                    // out.
                    if (!firstSample.TryGetValue(process2.Id, out (string Name, TimeSpan CpuTime) value))
                    {
                        continue;
                    }
                    // Example: 130 ms of extra CPU time over 260 ms on 4 cores gives 130 / (260 ×
                    // 4) × 100 = 12.5. The clamp holds the value between 0 and 100.
                    double cpuPercent = Math.Clamp((process2.TotalProcessorTime - value.CpuTime).TotalMilliseconds / (elapsedMs * coreCount) * 100.0, 0.0, 100.0);
                    // Processes under 0.1 are dropped, so idle ones never appear.
                    if (cpuPercent >= 0.1)
                    {
                        list.Add(new ProcessEntry(value.Name, process2.Id, cpuPercent.ToString(Resources.UiStrings.gij()) + Resources.UiStrings.gtd(), cpuPercent));
                    }
                }
                catch
                {
                }
            }
        }
        return list.OrderByDescending((ProcessEntry q) => q.fnj()).Take(count).ToList();
    }

    /// <summary>
    /// Reads per-instance GPU counters, sums them per process Id, and falls back to windowed
    /// processes ranked by working set when no GPU value could be obtained.
    /// </summary>
    private static List<ProcessEntry> GetTopGpuProcesses(int count)
    {
        Dictionary<int, double> gpuByPid = new Dictionary<int, double>();
        List<(int Pid, PerformanceCounter Counter)> counters = new List<(int, PerformanceCounter)>();
        try
        {
            if (PerformanceCounterCategory.Exists(Resources.UiStrings.iaw()))
            {
                foreach (string instanceName in new PerformanceCounterCategory(Resources.UiStrings.iaw()).GetInstanceNames())
                {
                    // Only instance names containing at least one of three markers are sampled;
                    // every other instance is skipped.
                    if (!instanceName.Contains(Resources.UiStrings.iax(), StringComparison.OrdinalIgnoreCase)
                        && !instanceName.Contains(Resources.UiStrings.iay(), StringComparison.OrdinalIgnoreCase)
                        && !instanceName.Contains(Resources.UiStrings.iaz(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Group 1 of the pattern must parse as an integer Id above 4, or the instance
                    // is ignored.
                    Match match = Regex.Match(instanceName, Resources.UiStrings.iba());
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int pid) && pid > 4)
                    {
                        try
                        {
                            PerformanceCounter counter = new PerformanceCounter(Resources.UiStrings.iaw(), Resources.UiStrings.ibb(), instanceName, true);
                            // A rate counter's first NextValue sample is always 0; it only sets
                            // the baseline that the sample after the pause below is measured from.
                            counter.NextValue();
                            counters.Add((pid, counter));
                        }
                        catch
                        {
                        }
                    }
                }
                // The same sampling window as the Cpu view.
                Thread.Sleep(260);
                // A process can own several counter instances, so each new reading is added to
                // that Id's running total.
                foreach (var (pid, counter) in counters)
                {
                    try
                    {
                        gpuByPid[pid] = gpuByPid.GetValueOrDefault(pid) + counter.NextValue();
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
        // Counters are disposed here, outside the try, so they are released even when sampling
        // failed partway.
        foreach (var (_, counter) in counters)
            counter.Dispose();
        List<ProcessEntry> list = new List<ProcessEntry>();
        if (gpuByPid.Count > 0)
        {
            // Twice count candidates are taken so that entries whose process has since exited,
            // which throw in GetProcessById, still leave enough rows.
            foreach (KeyValuePair<int, double> item in gpuByPid.OrderByDescending((KeyValuePair<int, double> k) => k.Value).Take(count * 2))
            {
                try
                {
                    using Process process = Process.GetProcessById(item.Key);
                    // The clamp is applied after summing, since several instances together can
                    // exceed 100.
                    double gpuPercent = Math.Clamp(item.Value, 0.0, 100.0);
                    list.Add(new ProcessEntry(process.ProcessName, item.Key, gpuPercent.ToString(Resources.UiStrings.gij()) + Resources.UiStrings.gtd(), gpuPercent));
                }
                catch
                {
                }
            }
        }
        // This fallback also runs when counters existed but every process lookup failed.
        if (list.Count == 0)
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process process2 in processes)
            {
                try
                {
                    // Only processes with a main window are listed in this fallback.
                    if (process2.Id <= 4 || process2.MainWindowHandle == IntPtr.Zero)
                    {
                        continue;
                    }
                    // Bytes divided by 1024 × 1024 give mebibytes, and the same number is the sort
                    // score.
                    double workingSetMb = process2.WorkingSet64 / 1048576.0;
                    list.Add(new ProcessEntry(process2.ProcessName, process2.Id, string.Format(tabletka.Services.LocalizationService.T(Resources.UiStrings.ibc()), workingSetMb.ToString(Resources.UiStrings.gil())), workingSetMb));
                }
                catch
                {
                    continue;
                }
                finally
                {
                    process2.Dispose();
                }
            }
        }
        return list.OrderByDescending((ProcessEntry p) => p.fnj()).Take(count).ToList();
    }

    private static List<ProcessEntry> GetTopMemoryProcesses(int count)
    {
        List<ProcessEntry> list = new List<ProcessEntry>();
        Process[] processes = Process.GetProcesses();
        foreach (Process process in processes)
        {
            try
            {
                if (process.Id <= 4)
                {
                    continue;
                }
                double workingSetMb = process.WorkingSet64 / 1048576.0;
                // Sizes of 1024 MB and above are shown in the larger unit. Example: 1536 MB
                // becomes 1.5 with the caption from ibd(); 800 MB stays 800 with the caption from
                // ibc().
                string subCaption = ((workingSetMb >= 1024.0) ? string.Format(tabletka.Services.LocalizationService.T(Resources.UiStrings.ibd()), (workingSetMb / 1024.0).ToString(Resources.UiStrings.gih())) : string.Format(tabletka.Services.LocalizationService.T(Resources.UiStrings.ibc()), workingSetMb.ToString(Resources.UiStrings.gil())));
                list.Add(new ProcessEntry(process.ProcessName, process.Id, subCaption, workingSetMb));
            }
            catch
            {
                continue;
            }
            finally
            {
                process.Dispose();
            }
        }
        return list.OrderByDescending((ProcessEntry p) => p.fnj()).Take(count).ToList();
    }

    /// <summary>
    /// Ranks processes by a weighted mix of thread and handle counts and shows both counts in the
    /// caption.
    /// </summary>
    private static List<ProcessEntry> GetTopHandleProcesses(int count)
    {
        List<ProcessEntry> list = new List<ProcessEntry>();
        Process[] processes = Process.GetProcesses();
        foreach (Process process in processes)
        {
            try
            {
                if (process.Id <= 4)
                {
                    continue;
                }
                int threadCount = process.Threads.Count;
                int handleCount = process.HandleCount;
                // Each thread counts ten times as much as a handle. Example: 20 threads and 500
                // handles give 20 × 10 + 500 = 700.
                double score = threadCount * 10 + handleCount;
                list.Add(new ProcessEntry(process.ProcessName, process.Id, string.Format(tabletka.Services.LocalizationService.T(Resources.UiStrings.ibe()), threadCount, handleCount), score));
            }
            catch
            {
                continue;
            }
            finally
            {
                process.Dispose();
            }
        }
        // A count of zero or less makes Take return an empty list; ties keep the order of the
        // process table.
        return list.OrderByDescending((ProcessEntry p) => p.fnj()).Take(count).ToList();
    }
}
