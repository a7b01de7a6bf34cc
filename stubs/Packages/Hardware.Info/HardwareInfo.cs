// Stand-in for the Hardware.Info package (not served by the registries here): the memory status
// is read from /proc/meminfo.
namespace Hardware.Info;

/// <summary>
/// Hardware readings
/// </summary>
public interface IHardwareInfo
{
    /// <summary>
    /// Last memory reading, updated by <see cref="RefreshMemoryStatus"/>
    /// </summary>
    MemoryStatus MemoryStatus { get; }

    /// <summary>
    /// Read the memory status again
    /// </summary>
    void RefreshMemoryStatus();
}

/// <summary>
/// Physical memory in bytes
/// </summary>
public class MemoryStatus
{
    public ulong TotalPhysical { get; set; }
    public ulong AvailablePhysical { get; set; }
}

/// <inheritdoc />
public class HardwareInfo : IHardwareInfo
{
    /// <inheritdoc />
    public MemoryStatus MemoryStatus { get; private set; } = new();

    /// <inheritdoc />
    public void RefreshMemoryStatus()
    {
        var values = File.ReadLines("/proc/meminfo")
                         .Select(line => line.Split(':', 2))
                         .Where(parts => parts.Length == 2)
                         .ToDictionary(parts => parts[0], parts => ulong.Parse(parts[1].Trim().Split(' ')[0]) * 1024);
        MemoryStatus = new MemoryStatus
        {
            TotalPhysical = values.GetValueOrDefault("MemTotal"),
            AvailablePhysical = values.GetValueOrDefault("MemAvailable")
        };
    }
}
