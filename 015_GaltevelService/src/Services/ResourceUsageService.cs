/*
 * Builds a snapshot of the current process and of the volume that holds the app data directory. It
 * reports memory, thread count, core count, volume total and free bytes, and the CPU share used
 * since the previous call. The CPU figure relies on the last sample stored in this instance, so
 * consecutive samples only make sense from one shared instance.
 */
using System.Diagnostics;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Service.Models.View;

namespace Galtevel.Service.Services;

/// <summary>Samples the running process and the OS on each call.</summary>
public class ResourceUsageService(AppService app)
{
    private readonly object _gate = new();
    private TimeSpan _lastCpu;
    private DateTime _lastSampledAt;

    public ResourceUsageViewModel GetSnapshot()
    {
        using var process = Process.GetCurrentProcess();
        var now = DateTime.UtcNow;
        var cpu = process.TotalProcessorTime;
        double cpuPercent;
        // The baseline is read and replaced under one lock, so two concurrent callers never
        // measure against the same previous sample.
        lock (_gate)
        {
            // The first sample measures from the process start.
            var since = _lastSampledAt == default ? process.StartTime.ToUniversalTime() : _lastSampledAt;
            // Wall time is multiplied by the core count so that 100 means every core was busy. For
            // example, 200 ms of CPU over 100 ms on 4 cores gives 200 / 400 * 100 = 50.
            var elapsed = (now - since).TotalMilliseconds * Environment.ProcessorCount;
            cpuPercent = elapsed > 0 ? Math.Round((cpu - _lastCpu).TotalMilliseconds / elapsed * 100, 2) : 0;
            (_lastCpu, _lastSampledAt) = (cpu, now);
        }

        var volume = StorageVolumes.Measure(app.AppDataDirectory);
        return new ResourceUsageViewModel(now, process.WorkingSet64, process.PrivateMemorySize64, cpuPercent,
            process.Threads.Count, Environment.ProcessorCount, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            app.AppDataDirectory, volume.TotalBytes, volume.AvailableBytes);
    }
}
