// Stand-in for the Universe.CpuUsage package (not served by the registries here): the CPU times
// of the current process.
using System.Diagnostics;

namespace Universe.CpuUsage;

/// <summary>
/// CPU time spent by a process, in user and kernel mode
/// </summary>
public readonly struct CpuUsage
{
    public CpuUsage(TimeSpan userUsage, TimeSpan kernelUsage)
    {
        UserUsage = userUsage;
        KernelUsage = kernelUsage;
    }

    public TimeSpan UserUsage { get; }
    public TimeSpan KernelUsage { get; }

    /// <summary>
    /// User and kernel time together
    /// </summary>
    public TimeSpan Total => UserUsage + KernelUsage;

    /// <summary>
    /// CPU times of the current process
    /// </summary>
    public static CpuUsage? GetByProcess()
    {
        using var process = Process.GetCurrentProcess();
        return new CpuUsage(process.UserProcessorTime, process.PrivilegedProcessorTime);
    }
}
