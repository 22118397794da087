/*
 * Tests two report helpers: StatsProbe's private byte formatter, reached by reflection, and
 * ProcessResourceReport's metric headers and top-process ranking. The ranking test checks the test
 * process's own figures against System.Diagnostics within a factor of two.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using App.Services;
using Resources;
using tabletka.Services;
using Xunit;

namespace tabletka.Tests;

public class StatsProbeTests
{
    /// <summary>
    /// Each case steps up by 1024. 512 stays in the smallest unit, 1536 is 1.5 × 1024, 1572864 is
    /// 1.5 × 1024², and 3221225472 is 3 × 1024³.
    /// </summary>
    public static IEnumerable<object[]> Sizes() => new[]
    {
        new object[] { 512d, "512" + UiStrings.gin() },
        new object[] { 1536d, "1.5" + UiStrings.gim() },
        new object[] { 1_572_864d, "1.5" + UiStrings.gik() },
        new object[] { 3_221_225_472d, "3" + UiStrings.gii() },
    };

    /// <summary>
    /// The status API that feeds FormatBytes sits at a hidden address, so it is reached directly.
    /// </summary>
    [Theory]
    [MemberData(nameof(Sizes))]
    public void FormatBytes_UsesBinaryThresholds(double bytes, string expected)
    {
        var format = typeof(StatsProbe).GetMethod("FormatBytes", BindingFlags.NonPublic | BindingFlags.Static)!;
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture fixes the decimal point as a dot. The old culture is restored in
        // finally so later tests are unaffected.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal(expected, format.Invoke(null, new object[] { bytes }));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}

public class ProcessResourceReportTests
{
    public static IEnumerable<object[]> Headers() => new[]
    {
        new object[] { MetricKind.Cpu, UiStrings.iap() + LocalizationService.T(UiStrings.iaq()) },
        new object[] { MetricKind.Gpu, UiStrings.iar() + LocalizationService.T(UiStrings.ias()) },
        new object[] { MetricKind.Memory, UiStrings.iat() + LocalizationService.T(UiStrings.iau()) },
        new object[] { MetricKind.Disk, UiStrings.hel() + LocalizationService.T(UiStrings.iav()) },
    };

    [Theory]
    [MemberData(nameof(Headers))]
    public void MetricHeader_PerMetric(MetricKind kind, string expected)
    {
        // Each header is a UiStrings prefix followed by a localized label, so it follows the
        // current language.
        Assert.Equal(expected, ProcessResourceReport.MetricHeader(kind));
    }

    [Fact]
    public async Task TopProcesses_MemoryRanksByWorkingSetAndDiskByThreadsAndHandles()
    {
        using var self = Process.GetCurrentProcess();

        // int.MaxValue asks for every process, so this process appears in both lists.
        var memory = await ProcessResourceReport.GetTopProcessesAsync(MetricKind.Memory, int.MaxValue);
        var disk = await ProcessResourceReport.GetTopProcessesAsync(MetricKind.Disk, int.MaxValue);

        // Each list must already be in descending order of fnj, the value it ranks by.
        Assert.Equal(memory.OrderByDescending(p => p.fnj()).Select(p => p.Pid), memory.Select(p => p.Pid));
        Assert.Equal(disk.OrderByDescending(p => p.fnj()).Select(p => p.Pid), disk.Select(p => p.Pid));
        self.Refresh();
        var ownMemory = memory.Single(p => p.Pid == self.Id).fnj();
        var workingSetMb = self.WorkingSet64 / 1048576.0;
        // For memory, fnj is compared with the working set in megabytes.
        Assert.InRange(ownMemory, workingSetMb / 2, workingSetMb * 2);
        var ownDisk = disk.Single(p => p.Pid == self.Id).fnj();
        // For disk, fnj is compared with ten per thread plus the handle count.
        double threadsAndHandles = self.Threads.Count * 10 + self.HandleCount;
        Assert.InRange(ownDisk, threadsAndHandles / 2, threadsAndHandles * 2);
        // Process ids up to 4 must not appear in either list.
        Assert.DoesNotContain(memory.Concat(disk), p => p.Pid <= 4);
    }
}
