/*
 * Builds a snapshot of the machine's hardware as a ClientHardwareInfo by combining several Windows
 * sources. LibreHardwareMonitor supplies CPUs, GPUs and SMBIOS memory and board data. SetupAPI and
 * the registry add display adapters, GlobalMemoryStatusEx gives total RAM, and WMI queries cover
 * disks, network adapters and monitors. collect runs every reader in a fixed order and passes the
 * partly filled info object, or one of its lists, into each. Each reader catches its own
 * exceptions and reports trouble through a failure flag or markFailed, so one broken source leaves
 * the data from the others in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using wLibrary;
using Kafe;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace TelneRen.Utils
{
    // 하드웨어 정보를 수집하는 유틸
    public static class HardwareCollector
    {
        // USB, SD, MMC, File Backed Virtual 처럼 이동식 또는 가상 장치로 구분되는 BusType들을 제외한다.
        private static readonly HashSet<ushort> _excludedBusTypes = new HashSet<ushort> { 7 /* USB */, 12 /* SD */, 13 /* MMC */, 15 /* File Backed Virtual */ };

        /// <summary>
        /// Native call behind readMemoryStatus. It fills a MEMORYSTATUSEX whose dwLength must be
        /// set first, and SetLastError lets the failure path read the error code.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        /// <summary>
        /// Entry point. It creates the info object with empty CPU, GPU and memory lists, runs each
        /// reader in turn, then logs a one-line summary with counts, failed sections and elapsed
        /// milliseconds.
        /// </summary>
        public static ClientHardwareInfo collect(string pawnIoDetail)
        {
            long start = wCommon.getTimerMsLong();
            ClientHardwareInfo info = new ClientHardwareInfo()
            {
                schema = 1,
                os = ClientInfo.osVersion,
                pawnIo = pawnIoDetail,
                cpus = new(),
                gpus = new(),
                memories = new()
            };

            // Must run before mergeDisplayDevices, which matches SetupAPI devices against the GPU
            // entries and deviceIds added here.
            readLibreHardwareMonitor(info);

            // A false result means the display class could not be enumerated or the walk threw;
            // GPUs already found by LibreHardwareMonitor stay in the list.
            if (!mergeDisplayDevices(info.gpus))
            {
                info.markFailed("gpus");
            }

            // On failure this is 0, and unlike the other sections nothing is marked failed.
            info.memoryTotalBytes = readMemoryStatus().total;

            // Each WMI reader returns its list even when it fails, so the summary below can count
            // disks, nics and monitors without a null check.
            info.disks = readDisks(out bool isDisksFailed);
            if (isDisksFailed) { info.markFailed("disks"); }

            info.nics = readNics(out bool isNicsFailed);
            if (isNicsFailed) { info.markFailed("nics"); }

            info.monitors = readMonitors(out bool isMonitorsFailed);
            if (isMonitorsFailed) { info.markFailed("monitors"); }

            // The summary is logged whether or not any section failed, so partial results still
            // show up with the names of the failed sections.
            string sFailed = info.failed == null ? "-" : string.Join(",", info.failed);
            wLogger.log($"[Hardware] Collected. (cpus={info.cpus.Count}, gpus={info.gpus.Count}, memories={info.memories.Count}, " +
                        $"disks={info.disks.Count}, nics={info.nics.Count}, monitors={info.monitors.Count}, " +
                        $"failed={sFailed}, ms={wCommon.getTimerMsLong() - start})");

            return info;
        }

        /// <summary>
        /// LibreHardwareMonitor. (CPU / GPU / SMBIOS(Board, Bios, Memory))
        /// </summary>
        private static void readLibreHardwareMonitor(ClientHardwareInfo info)
        {
            // Only CPU and GPU hardware is enabled. SMBIOS data is read from the same Computer
            // object after Open.
            Computer computer = new Computer 
            { 
                IsCpuEnabled = true, 
                IsGpuEnabled = true 
            };

            try
            {
                computer.Open();

                LibreHardwareMonitor.Hardware.SMBios smBios = computer.SMBios;
                // CPUs are paired by position: the i-th LibreHardwareMonitor CPU goes with the
                // i-th SMBIOS processor, and the loop runs to the longer of the two lists. For
                // example, one detected CPU and two SMBIOS processors give two entries, and the
                // second is named from that processor's Version.
                List<IHardware> cpus = computer.Hardware.Where(h => h.HardwareType == HardwareType.Cpu).ToList();
                ProcessorInformation[] processors = smBios?.Processors ?? Array.Empty<ProcessorInformation>();
                for (int i = 0; i < Math.Max(cpus.Count, processors.Length); i++)
                {
                    // Past the end of the SMBIOS list the entry gets 0 cores, 0 threads and no
                    // processorId.
                    ProcessorInformation processor = i < processors.Length ? processors[i] : null;
                    // processorId is the Id written as 16 uppercase hex digits, zero-padded. An Id
                    // of 0 is treated as absent and gives null.
                    info.cpus.Add(new ClientHardwareCpu()
                    {
                        name = clean(i < cpus.Count ? cpus[i].Name : processor?.Version),
                        cores = processor?.CoreCount ?? 0,
                        threads = processor?.ThreadCount ?? 0,
                        processorId = processor == null || processor.Id == 0 ? null : processor.Id.ToString("X16"),
                    });
                }

                foreach (IHardware gpu in computer.Hardware.Where(h => h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel))
                {
                    // The device id comes from GenericGpu when the hardware is of that type. For
                    // NVIDIA cards without one, the registry lookup below tries to find it.
                    // mergeDisplayDevices later compares these deviceIds with SetupAPI instance
                    // ids, ignoring case.
                    string deviceId = (gpu as LibreHardwareMonitor.Hardware.Gpu.GenericGpu)?.DeviceId;
                    if (string.IsNullOrEmpty(deviceId) && gpu.HardwareType == HardwareType.GpuNvidia)
                    {
                        deviceId = readNvidiaInstanceId(gpu.Identifier.ToString());
                    }

                    info.gpus.Add(new ClientHardwareGpu()
                    {
                        name = clean(gpu.Name),
                        deviceId = clean(deviceId)
                    });
                }

                MemoryDevice[] modules = smBios?.MemoryDevices ?? Array.Empty<MemoryDevice>();
                foreach (MemoryDevice module in modules)
                {
                    // Memory slots reporting Size 0 or 0xFFFF are skipped and produce no entry.
                    if (module.Size == 0 || module.Size == 0xFFFF) { continue; }

                    // Size is treated as megabytes, so 8192 becomes 8,589,934,592 bytes. The
                    // configured speed is preferred, and the rated Speed is used only when the
                    // configured speed is 0.
                    info.memories.Add(new ClientHardwareMemory()
                    {
                        slot = clean(module.DeviceLocator),
                        manufacturer = clean(module.ManufacturerName),
                        partNumber = clean(module.PartNumber),
                        serial = clean(module.SerialNumber),
                        sizeBytes = module.Size * 1024L * 1024L,
                        speedMts = module.ConfiguredSpeed != 0 ? module.ConfiguredSpeed : module.Speed,
                    });
                }

                // Without SMBIOS the memory list stays empty, so both memory and board are marked
                // failed. CPUs may still have been added from LibreHardwareMonitor alone, with
                // zero core counts.
                if (smBios == null)
                {
                    info.markFailed("memories");
                    info.markFailed("board");
                }

                // Board info is created when either the board record or the BIOS record exists.
                // Fields from the missing record come out null, and biosDate uses the yyyy-MM-dd
                // format.
                if (smBios != null && (smBios.Board != null || smBios.Bios != null))
                {
                    info.board = new ClientHardwareBoard()
                    {
                        manufacturer = clean(smBios.Board?.ManufacturerName),
                        product = clean(smBios.Board?.ProductName),
                        serial = clean(smBios.Board?.SerialNumber),
                        biosVendor = clean(smBios.Bios?.Vendor),
                        biosVersion = clean(smBios.Bios?.Version),
                        biosDate = smBios.Bios?.Date?.ToString("yyyy-MM-dd")
                    };
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Hardware] Failed to read LibreHardwareMonitor.");
                // Any exception marks CPUs, memories and board as failed, but not GPUs. Entries
                // added before the exception remain in their lists.
                info.markFailed("cpus");
                info.markFailed("memories");
                info.markFailed("board");
            }
            finally
            {
                // Close is wrapped on its own so that a failure while closing is only logged and
                // does not escape the method.
                try { computer.Close(); } catch (Exception ex) { wLogger.log(ex, "[Hardware] Failed to close LibreHardwareMonitor."); }
            }
        }

        /// <summary>
        /// NVIDIA apiIdentifier 에서 BDF를 추출해 레지스트리에서 인스턴스 경로(DeviceName) 조회.
        /// apiIdentifier 형식 예: "nvapi://Sys/PCIBDF_01-00-00/id_02" → DeviceName은 "PCI\\VEN_...&DEV..."
        /// </summary>
        private static string readNvidiaInstanceId(string identifier)
        {
            try
            {
                int slash = identifier.LastIndexOf('/');
                if (slash < 0) { return null; }

                string currentId = identifier.Substring(slash + 1);
                using RegistryKey enumKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\nvlddmkm\Enum");

                // Returns null when the key is missing or the value is not a string. An identifier
                // with no slash also yields null.
                return enumKey?.GetValue(currentId) as string;
            }
            catch (Exception ex) { wLogger.log(ex, $"[Hardware] Failed to read the NVIDIA instance id. (identifier={identifier})"); }

            return null;
        }

        /// <summary>
        /// SetupAPI로 활성 GPU(인스턴스 경로 PCI\VEN_xxxx&DEV_xxxx&SUBSYS_xxxx&REV_xx)를 열거하여 정보 채우기
        /// </summary>
        private static bool mergeDisplayDevices(List<ClientHardwareGpu> gpus)
        {
            // Lists only present devices of the display class. The returned handle is released in
            // the finally block whether the loop completes or throws.
            Guid classGuid = SetupApi.GUID_DEVCLASS_DISPLAY;
            IntPtr devInfoSet = SetupApi.SetupDiGetClassDevsW(ref classGuid, null, IntPtr.Zero, SetupApi.DIGCF_PRESENT);
            if (devInfoSet == SetupApi.INVALID_HANDLE_VALUE)
            {
                wLogger.log($"[Hardware] Failed to enumerate display adapters. (error={Marshal.GetLastPInvokeError()})");
                return false;
            }

            try
            {
                SetupApi.SP_DEVINFO_DATA devInfoData = SetupApi.newDevInfoData();
                // The same SP_DEVINFO_DATA is refilled for each index, and the loop ends when
                // SetupDiEnumDeviceInfo returns false.
                for (uint index = 0; SetupApi.SetupDiEnumDeviceInfo(devInfoSet, index, ref devInfoData); index++)
                {
                    string id = SetupApi.getInstanceId(devInfoSet, ref devInfoData);
                    if (string.IsNullOrEmpty(id)) { continue; }
                    if (id.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)) { continue; } // ROOT\BASICRENDER — 실제 물리 HW가 아님
                    if (id.StartsWith(@"SWD\", StringComparison.OrdinalIgnoreCase)) { continue; }   // SWD\DISPLAYENHANCEMENTSERVICE 등 가상 장치

                    // Matches by instance id against the deviceIds set in
                    // readLibreHardwareMonitor, ignoring case; an unmatched id leaves gpu null.
                    ClientHardwareGpu gpu = gpus.FirstOrDefault(g => string.Equals(g.deviceId, id, StringComparison.OrdinalIgnoreCase));
                    if (SetupApi.isDisabled(ref devInfoData))
                    {
                        if (gpu != null) { gpus.Remove(gpu); } // 비활성 GPU는 감지된 것으로 간주하지 않음
                        continue;
                    }

                    // A present, enabled adapter that LibreHardwareMonitor did not report is
                    // added. Its name is the friendly name, or the device description when there
                    // is no friendly name.
                    if (gpu == null)
                    {
                        string name = SetupApi.getStringProperty(devInfoSet, ref devInfoData, SetupApi.SPDRP_FRIENDLYNAME) ?? SetupApi.getStringProperty(devInfoSet, ref devInfoData, SetupApi.SPDRP_DEVICEDESC);
                        gpu = new ClientHardwareGpu() { name = clean(name), deviceId = id };
                        gpus.Add(gpu);
                    }

                    using RegistryKey driverKey = SetupApi.openDriverKey(devInfoSet, ref devInfoData);
                    // Without a driver key the GPU stays in the list but has no driver version or
                    // memory size.
                    if (driverKey == null) { continue; }

                    gpu.driverVersion = clean(driverKey.GetValue("DriverVersion") as string);
                    // The 64-bit size value is read first. The MemorySize value is used only when
                    // the first is absent or reads as 0.
                    gpu.memoryBytes = readRegistryNumber(driverKey, "HardwareInformation.qwMemorySize");
                    if (gpu.memoryBytes == 0)
                    {
                        gpu.memoryBytes = readRegistryNumber(driverKey, "HardwareInformation.MemorySize");
                    }
                }

                // Returns true only when enumeration finishes. An exception falls through to
                // return false after the device list is destroyed.
                return true;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Hardware] Failed to read display adapters.");
            }
            finally
            {
                SetupApi.SetupDiDestroyDeviceInfoList(devInfoSet);
            }

            return false;
        }

        /// <summary>
        /// 레지스트리 숫자 값 읽기.
        /// 정수형(REG_DWORD)은 long 으로 캐스팅하면 InvalidCastException 이 발생하므로 int 로 읽음.
        /// </summary>
        private static long readRegistryNumber(RegistryKey key, string name)
        {
            // Maps whatever type the registry value has to a number, giving 0 for missing or
            // unrecognised values. A DWORD read as int is reinterpreted as unsigned, so -1 becomes
            // 4294967295 rather than a negative size. Binary values use their first 8 bytes as a
            // 64-bit number, or else their first 4 bytes as an unsigned 32-bit one. The 8-byte
            // case is tested first, so longer buffers are not cut to 32 bits.
            return key.GetValue(name) switch
            {
                long n => n,
                int n => (uint)n,
                byte[] bytes when bytes.Length >= 8 => BitConverter.ToInt64(bytes, 0),
                byte[] bytes when bytes.Length >= 4 => BitConverter.ToUInt32(bytes, 0),
                _ => 0
            };
        }

        /// <summary>
        /// Returns total and available physical memory in bytes, or (0, 0) when the native call
        /// fails.
        /// </summary>
        internal static (long total, long available) readMemoryStatus()
        {
            MEMORYSTATUSEX buffer = new MEMORYSTATUSEX() { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            if (GlobalMemoryStatusEx(ref buffer))
            {
                return ((long)buffer.ullTotalPhys, (long)buffer.ullAvailPhys);
            }

            // The failure log is gated by wCommon.isTimedout under the key HardwareMemoryStatus
            // with 60000, so a failing call does not log unconditionally.
            if (wCommon.isTimedout("HardwareMemoryStatus", 60000)) wLogger.log($"[Hardware] Failed to read the memory status. (error={Marshal.GetLastPInvokeError()})");
            return (0, 0);
        }

        /// <summary>
        /// Reads disks in two passes. The first builds a bus and media type map from the Storage
        /// WMI namespace; the second reads Win32_DiskDrive rows and joins them to that map by
        /// Index. isFailed is set when either pass throws, and disks collected so far are still
        /// returned.
        /// </summary>
        private static List<ClientHardwareDisk> readDisks(out bool isFailed)
        {
            List<ClientHardwareDisk> disks = new List<ClientHardwareDisk>();
            isFailed = false;

            try
            {
                // DeviceId → (BusType, MediaType). MSFT_PhysicalDisk(WMI)의 DeviceId는 Win32_DiskDrive.Index와 같다.
                Dictionary<string, (ushort busType, ushort mediaType)> busTypes = new Dictionary<string, (ushort, ushort)>();
                // This inner try lets the disk list be built even when MSFT_PhysicalDisk cannot be
                // queried. In that case every disk falls back to InterfaceType for its bus and has
                // no mediaType.
                try
                {
                    using (ManagementObjectSearcher search = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT DeviceId, BusType, MediaType FROM MSFT_PhysicalDisk"))
                    {
                        foreach (ManagementObject mo in search.Get().Cast<ManagementObject>())
                        {
                            using (mo)
                            {
                                string deviceId = mo["DeviceId"] as string;
                                if (deviceId != null) busTypes[deviceId] = (toUShort(mo["BusType"]), toUShort(mo["MediaType"]));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    wLogger.log(ex, "[Hardware] Failed to read MSFT_PhysicalDisk.");
                    isFailed = true;
                }

                using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT Index, Model, Size, SerialNumber, PNPDeviceID, InterfaceType, MediaType FROM Win32_DiskDrive"))
                {
                    // Rows are sorted by Index, so the list order follows disk numbering.
                    foreach (ManagementObject mo in search.Get().Cast<ManagementObject>().OrderBy(o => toLong(o["Index"])))
                    {
                        using (mo)
                        {
                            // Index is turned into a string because the map is keyed by DeviceId
                            // text; for example, Index 1 looks up "1".
                            bool hasBus = busTypes.TryGetValue(toLong(mo["Index"]).ToString(), out var usbMedia);
                            // Disks whose bus type is in _excludedBusTypes are dropped. A disk
                            // with no map entry is never excluded by this check.
                            if (hasBus && _excludedBusTypes.Contains(usbMedia.busType)) continue;

                            // 꽂혀있지 않은 SD 카드, USB 플래시 드라이브로 간주한다.
                            if ((mo["MediaType"] as string)?.Contains("Removable", StringComparison.OrdinalIgnoreCase) == true) continue;

                            // mediaType maps 3, 4 and 5 to HDD, SSD and SCM, and any other code to
                            // null. The bus name comes from busTypeName.
                            disks.Add(new ClientHardwareDisk()
                            {
                                model = clean(mo["Model"] as string),
                                busType = hasBus ? busTypeName(usbMedia.busType) : clean(mo["InterfaceType"] as string),
                                mediaType = hasBus ? usbMedia.mediaType switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => null } : null,
                                sizeBytes = toLong(mo["Size"]),
                                serial = clean(mo["SerialNumber"] as string),
                                deviceId = clean(mo["PNPDeviceID"] as string)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Hardware] Failed to read disks.");
                isFailed = true;
            }

            return disks;
        }

        /// <summary>
        /// Codes not listed here, including the excluded ones, give null.
        /// </summary>
        private static string busTypeName(ushort busType) => busType switch
        {
            1 => "SCSI",
            2 => "ATAPI",
            3 => "ATA",
            4 => "1394",
            6 => "FC",
            8 => "RAID",
            9 => "iSCSI",
            10 => "SAS",
            11 => "SATA",
            16 => "Storage Spaces",
            17 => "NVMe",
            _ => null
        };

        /// <summary>
        /// Lists physical adapters whose PNP id starts with PCI\ or USB\ and skips those without a
        /// PNP id. Speed is recorded only for adapters that report as connected.
        /// </summary>
        private static List<ClientHardwareNic> readNics(out bool isFailed)
        {
            List<ClientHardwareNic> nics = new List<ClientHardwareNic>();
            isFailed = false;

            try
            {
                // 물리 어댑터(PhysicalAdapter = TRUE)만 가져온다.
                using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT Name, MACAddress, Speed, PNPDeviceID, NetConnectionStatus FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
                {
                    foreach (ManagementObject mo in search.Get().Cast<ManagementObject>())
                    {
                        using (mo)
                        {
                            string pnpDeviceId = mo["PNPDeviceID"] as string;
                            if (pnpDeviceId == null) { continue; }

                            // PCI, USB Ethernet 장치만 가져온다. TAP/SoftEther 같은 가상 어댑터는 PNP=SW로 잡히므로 반환되지 않는다.
                            if (!pnpDeviceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) && !pnpDeviceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)) { continue; }

                            // NetConnectionStatus 2 == 연결됨(Connected)
                            long speed = toLong(mo["NetConnectionStatus"]) == 2 ? toLong(mo["Speed"]) : 0;

                            // Speed is in bits per second and is converted to whole megabits:
                            // 1,000,000,000 gives 1000 and 100,000 gives 0. Values of 0 or less,
                            // or of 1,000,000,000,000 and above, are stored as 0.
                            nics.Add(new ClientHardwareNic()
                            {
                                name = clean(mo["Name"] as string),
                                mac = clean(mo["MACAddress"] as string),
                                speedMbps = speed > 0 && speed < 1_000_000_000_000 ? speed / 1_000_000 : 0,
                                deviceId = clean(pnpDeviceId)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Hardware] Failed to read network adapters.");
                isFailed = true;
            }

            return nics;
        }

        /// <summary>
        /// Reads active monitors from WmiMonitorID in root\wmi and decodes each EDID text field
        /// through decodeEdidString.
        /// </summary>
        private static List<ClientHardwareMonitor> readMonitors(out bool isFailed)
        {
            List<ClientHardwareMonitor> monitors = new List<ClientHardwareMonitor>();
            isFailed = false;

            try
            {
                using (ManagementObjectSearcher search = new ManagementObjectSearcher(@"root\wmi", "SELECT InstanceName, ManufacturerName, ProductCodeID, SerialNumberID, UserFriendlyName FROM WmiMonitorID WHERE Active = TRUE"))
                {
                    foreach (ManagementObject mo in search.Get().Cast<ManagementObject>())
                    {
                        using (mo)
                        {
                            // The deviceId drops a trailing underscore plus digits from
                            // InstanceName, so "X\Y_0" becomes "X\Y". A missing InstanceName
                            // becomes an empty string, which clean turns into null.
                            monitors.Add(new ClientHardwareMonitor()
                            {
                                name = decodeEdidString(mo["UserFriendlyName"]),
                                manufacturer = decodeEdidString(mo["ManufacturerName"]),
                                productCode = decodeEdidString(mo["ProductCodeID"]),
                                serial = decodeEdidString(mo["SerialNumberID"]),
                                deviceId = clean(Regex.Replace(mo["InstanceName"] as string ?? "", @"_\d+$", ""))
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Hardware] Failed to read monitors.");
                isFailed = true;
            }

            return monitors;
        }

        // WmiMonitorID 의 문자열은 EDID 값이 UInt16 배열로 내려오며, 0(Unicode NUL) 패딩이 붙는다.
        private static string decodeEdidString(object value)
        {
            // Any value that is not a ushort array, including null, gives null.
            if (!(value is ushort[] chars)) { return null; }

            // Characters are taken up to the first 0, and each ushort is cast to a char. So {0x41,
            // 0x42, 0, 0} gives "AB", while an array that starts with 0 yields null through clean.
            return clean(new string(chars.TakeWhile(c => c != 0).Select(c => (char)c).ToArray()));
        }

        private static string clean(string value)
        {
            // Trims whitespace. Null, empty and whitespace-only input all become null, which keeps
            // most string fields in the collected info either meaningful or null.
            string trimmed = value?.Trim();
            string result = string.IsNullOrEmpty(trimmed) ? null : trimmed;

            return result;
        }

        private static long toLong(object value)
        {
            // Null and values too large for a long give 0. Other conversion errors are not caught
            // here and reach the caller's catch block.
            try { return value == null ? 0 : Convert.ToInt64(value); }
            catch (OverflowException) { return 0; }
        }

        /// <summary>
        /// Null gives 0. A value outside the ushort range throws, and in readDisks that ends the
        /// MSFT_PhysicalDisk pass through its catch.
        /// </summary>
        private static ushort toUShort(object value) => value == null ? (ushort)0 : Convert.ToUInt16(value);

        /// <summary>
        /// Mirrors the native memory status layout, so the fields must keep this order and these
        /// sizes for GlobalMemoryStatusEx to fill them correctly.
        /// </summary>
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            /// <summary>
            /// ullTotalPhys and ullAvailPhys are the only fields read back. The others are kept so
            /// the layout matches.
            /// </summary>
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }
    }
}
