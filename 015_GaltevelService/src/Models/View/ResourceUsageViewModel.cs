namespace Galtevel.Service.Models.View;

/// <summary>
/// One sample of this program's process and host: memory, CPU (percent of all cores since the
/// previous sample, or since start for the first one), threads, and the data directory's disk.
/// </summary>
public record ResourceUsageViewModel(
    DateTime SampledAt,
    long WorkingSetBytes,
    long PrivateBytes,
    double CpuPercent,
    int ThreadCount,
    int ProcessorCount,
    long HostMemoryBytes,
    string DataDirectory,
    long DiskTotalBytes,
    long DiskFreeBytes);
