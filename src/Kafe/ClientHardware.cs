/*
 * Plain data classes serialized with wJson for counter. ClientHardwareInfo is the static
 * inventory, with one list per device kind. ClientHardwareLive and its chip, disk, drive and NIC
 * entries carry changing readings such as load, temperature, usage and throughput. The inventory
 * lists start empty rather than null, while board and the live disk, drive and NIC lists stay null
 * until they are set.
 */
namespace Kafe;

// counter 에 보내는 하드웨어 목록 (wJson 으로 직렬화)

public class ClientHardwareInfo
{
    public int schema { get; set; }
    public string? os { get; set; }
    public string? pawnIo { get; set; }
    public List<ClientHardwareCpu> cpus { get; set; } = new();
    public List<ClientHardwareGpu> gpus { get; set; } = new();
    public List<ClientHardwareMemory> memories { get; set; } = new();
    /// <summary>
    /// A total kept beside the per-module list. Nothing here computes it from memories.
    /// </summary>
    public long memoryTotalBytes { get; set; }
    public List<ClientHardwareDisk> disks { get; set; } = new();
    public List<ClientHardwareNic> nics { get; set; } = new();
    public List<ClientHardwareMonitor> monitors { get; set; } = new();
    /// <summary>
    /// Null when no board data was filled in, unlike the lists, which default to empty.
    /// </summary>
    public ClientHardwareBoard? board { get; set; }

    // 읽지 못한 항목. 하나도 없으면 null
    public IEnumerable<string>? failed { get; set; }

    /// <summary>
    /// Adds a section name to failed only once. If failed is already a List&lt;string&gt; it is
    /// extended in place; any other sequence, or null, is first copied into a new list. Example:
    /// calling markFailed("gpu") twice on a fresh object leaves failed as ["gpu"].
    /// </summary>
    public void markFailed(string section)
    {
        var list = failed as List<string> ?? new List<string>(failed ?? Array.Empty<string>());
        // List.Contains uses ordinal, case-sensitive comparison, so "GPU" and "gpu" are both kept.
        if (!list.Contains(section)) list.Add(section);
        failed = list;
    }
}

public class ClientHardwareCpu
{
    public string? name { get; set; }
    public int cores { get; set; }
    public int threads { get; set; }
    public string? processorId { get; set; }
}

public class ClientHardwareGpu
{
    public string? name { get; set; }
    public string? deviceId { get; set; }
    public string? driverVersion { get; set; }
    public long memoryBytes { get; set; }
}

public class ClientHardwareMemory
{
    public string? slot { get; set; }
    public string? manufacturer { get; set; }
    public string? partNumber { get; set; }
    public string? serial { get; set; }
    public long sizeBytes { get; set; }
    public int speedMts { get; set; }
}

public class ClientHardwareBoard
{
    public string? manufacturer { get; set; }
    public string? product { get; set; }
    public string? serial { get; set; }
    public string? biosVendor { get; set; }
    public string? biosVersion { get; set; }
    public string? biosDate { get; set; }
}

public class ClientHardwareDisk
{
    public string? model { get; set; }
    public string? busType { get; set; }
    public string? mediaType { get; set; }
    public long sizeBytes { get; set; }
    public string? serial { get; set; }
    public string? deviceId { get; set; }
}

public class ClientHardwareNic
{
    public string? name { get; set; }
    public string? mac { get; set; }
    public long speedMbps { get; set; }
    public string? deviceId { get; set; }
}

public class ClientHardwareMonitor
{
    public string? name { get; set; }
    public string? manufacturer { get; set; }
    public string? productCode { get; set; }
    public string? serial { get; set; }
    public string? deviceId { get; set; }
}

// 실시간 값
public class ClientHardwareLive
{
    /// <summary>
    /// cpus and gpus share the chip record, which carries load, temperature, and memory used and
    /// total.
    /// </summary>
    public List<ClientHardwareLiveChip> cpus { get; set; } = new();
    public List<ClientHardwareLiveChip> gpus { get; set; } = new();
    /// <summary>
    /// These lists are nullable, so unlike cpus and gpus they can be left out entirely.
    /// </summary>
    public List<ClientHardwareLiveDisk>? disks { get; set; }
    public List<ClientHardwareLiveDrive>? drives { get; set; }
    public List<ClientHardwareLiveNic>? nics { get; set; }
    public long memoryTotalBytes { get; set; }
    public long memoryUsedBytes { get; set; }
}

public class ClientHardwareLiveChip
{
    public string? name { get; set; }
    public int load { get; set; }
    public int temperature { get; set; }
    public int maxTemperature { get; set; }
    public long memoryUsedBytes { get; set; }
    public long memoryTotalBytes { get; set; }
}

public class ClientHardwareLiveDisk
{
    public string? name { get; set; }
    public int temperature { get; set; }
    public long readBytesPerSec { get; set; }
    public long writeBytesPerSec { get; set; }
}

public class ClientHardwareLiveDrive
{
    public string? name { get; set; }
    public long usedBytes { get; set; }
    public long totalBytes { get; set; }
}

public class ClientHardwareLiveNic
{
    public string? name { get; set; }
    public long recvBytesPerSec { get; set; }
    public long sendBytesPerSec { get; set; }
}
