// Stand-in for LibreHardwareMonitorLib (not served here): only the members TelneRen calls.
// It reads the CPU's name and thread count from the OS and reports no sensor values; on a real seat the package replaces it.
using Microsoft.Win32;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Storage }

    public enum SensorType { Temperature, Load, Throughput, SmallData }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        Identifier Identifier { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Identifier
    {
        readonly string _path;
        public Identifier(params string[] parts) => _path = "/" + string.Join("/", parts);
        public override string ToString() => _path;
    }

    public abstract class Hardware : IHardware
    {
        public abstract HardwareType HardwareType { get; }
        public string Name { get; protected set; } = "";
        public Identifier Identifier { get; protected set; } = new();
        public ISensor[] Sensors { get; } = Array.Empty<ISensor>();
        /// <summary>
        /// This does nothing here, and Sensors stays empty. In the library, Update refreshes the
        /// hardware's sensor readings.
        /// </summary>
        public void Update() { }
    }

    class Cpu : Hardware
    {
        public Cpu(string name)
        {
            Name = name;
            Identifier = new Identifier("intelcpu", "0");
        }

        public override HardwareType HardwareType => HardwareType.Cpu;
    }

    public class Computer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public IList<IHardware> Hardware { get; } = new List<IHardware>();
        public SMBios? SMBios { get; private set; }

        /// <summary>
        /// This adds only a CPU entry and ignores the GPU and storage flags, while the library's
        /// Open also adds detected GPUs and drives. SMBios here carries only the CPU name and the
        /// logical processor count, with no memory, board or BIOS data.
        /// </summary>
        public void Open()
        {
            string name = readCpuName();
            SMBios = new SMBios(new ProcessorInformation { Version = name, ThreadCount = (ushort)Environment.ProcessorCount });
            if (IsCpuEnabled) Hardware.Add(new Cpu(name));
        }

        public void Close() => Hardware.Clear();

        static string readCpuName()
        {
            if (OperatingSystem.IsWindows())
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string ?? "";
            var line = File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(i => i.StartsWith("model name")) : null;
            return line?.Split(':', 2)[1].Trim() ?? "";
        }
    }

    public class SMBios
    {
        public SMBios(params ProcessorInformation[] processors) => Processors = processors;
        public ProcessorInformation[] Processors { get; }
        public MemoryDevice[] MemoryDevices { get; } = Array.Empty<MemoryDevice>();
        public BaseBoardInformation? Board { get; }
        public BiosInformation? Bios { get; }
    }

    public class ProcessorInformation
    {
        public string Version { get; set; } = "";
        public ushort CoreCount { get; set; }
        public ushort ThreadCount { get; set; }
        public ulong Id { get; set; }
    }

    public class MemoryDevice
    {
        public string DeviceLocator { get; set; } = "";
        public string ManufacturerName { get; set; } = "";
        public string PartNumber { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public ushort Size { get; set; }
        public ushort Speed { get; set; }
        public ushort ConfiguredSpeed { get; set; }
    }

    public class BaseBoardInformation
    {
        public string ManufacturerName { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string SerialNumber { get; set; } = "";
    }

    public class BiosInformation
    {
        public string Vendor { get; set; } = "";
        public string Version { get; set; } = "";
        public DateTime? Date { get; set; }
    }
}

namespace LibreHardwareMonitor.Hardware.Gpu
{
    public abstract class GenericGpu : Hardware
    {
        public abstract string DeviceId { get; }
    }
}
