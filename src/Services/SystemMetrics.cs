/*
 * Takes one CPU and RAM reading per call to Sample. CPU comes from a performance counter that is
 * created on first use and kept for later calls, and it needs one earlier call before it gives a
 * value. If the counter fails once, CPU stays unknown for the life of the sampler. RAM is read
 * fresh on every call and does not depend on the CPU part. Dispose releases the kept counter.
 */
using System.Diagnostics;
using Microsoft.VisualBasic.Devices;

namespace TalleTec.Services;

/// <summary>One reading of CPU and RAM use. NaN means unknown.</summary>
internal sealed record SystemMetrics(float CpuPercent, bool HasCpu, float RamPercent, ulong RamUsedBytes, ulong RamTotalBytes);

/// <summary>Takes <see cref="SystemMetrics"/> readings: CPU from the Processor counter, RAM from ComputerInfo.</summary>
internal sealed class SystemMetricsSampler : IDisposable
{
    /// <summary>
    /// Created on the first Sample call and reused, because a rate needs the same counter instance
    /// across readings.
    /// </summary>
    private PerformanceCounter? _cpu;
    /// <summary>
    /// Once set, later calls skip the counter and report CPU as NaN with HasCpu false.
    /// </summary>
    private bool _cpuFailed;
    /// <summary>
    /// False until one reading has been taken, so the first successful call always reports HasCpu
    /// false.
    /// </summary>
    private bool _primed;

    public SystemMetrics Sample()
    {
        var cpu = float.NaN;
        var hasCpu = false;
        if (!_cpuFailed)
        {
            try
            {
                // Creating or reading the counter can throw when the platform or permissions do
                // not allow it; the catch below handles both.
                _cpu ??= new PerformanceCounter("Processor", "% Processor Time", "_Total");
                var value = _cpu.NextValue();
                // The counter's first value is always 0: a rate needs two readings.
                if (_primed)
                {
                    cpu = value;
                    hasCpu = true;
                }
                _primed = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
            {
                // The counter is kept, not disposed, here; Dispose still releases it.
                _cpuFailed = true;
            }
        }

        try
        {
            var info = new ComputerInfo();
            var total = info.TotalPhysicalMemory;
            // Math.Min keeps the unsigned subtraction from wrapping if available memory ever reads
            // above total. With 16 GiB total and 4 GiB available, used is 12 GiB and the
            // percentage is 75.
            var used = total - Math.Min(total, info.AvailablePhysicalMemory);
            // A zero total would divide by zero, so it reports NaN instead.
            return new SystemMetrics(cpu, hasCpu, total == 0 ? float.NaN : used * 100f / total, used, total);
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException or NotImplementedException)
        {
            // The RAM failure keeps whatever CPU value was already read.
            return new SystemMetrics(cpu, hasCpu, float.NaN, 0, 0);
        }
    }

    public void Dispose() => _cpu?.Dispose();
}
