namespace TelneRen.Utils;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Kafe;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using wLibrary;

using static wLibrary.wJson;
using static wLibrary.wLogger;
using static HardwareCollector;

/// <summary>
/// Samples live hardware values such as CPU/GPU temperature, load and VRAM usage.
/// </summary>
public static class HardwareMonitor {
	static int _started;
	const int _intervalMs = 1000;
	const int _rateBaselineMaxMs = 3000;
	static volatile string _json = "";

	/// <summary>
	/// Live hardware JSON cached by the background sampler.
	/// </summary>
	public static string json {
		get {
			if (!isWanted) return "";
			return _json;
		}
	}

	const int _wantedTimeoutMs = 5000;
	static long _wantedUntil;

	/// <summary>
	/// Whether hardware JSON should be sampled.
	/// </summary>
	static bool isWanted => wCommon.getTimerMsLong() < Interlocked.Read(ref _wantedUntil);

	/// <summary>
	/// Requests or releases hardware JSON sampling.
	/// </summary>
	public static void setWanted(bool wanted) {
		if (wanted == false) return;
		Interlocked.Exchange(ref _wantedUntil, wCommon.getTimerMsLong() + _wantedTimeoutMs);
	}

	/// <summary>
	/// Starts the background sensor sampler.
	/// </summary>
	public static void start() {
		if (Interlocked.Exchange(ref _started, 1) != 0) return;
		new Thread(run) { IsBackground = true, Name = "HardwareMonitor" }.Start();
	}

	/// <summary>
	/// Polls sensors and caches results.
	/// </summary>
	static void run() {
		var computer = new Computer {
			IsCpuEnabled = true,
			IsGpuEnabled = true,
			IsStorageEnabled = true
		};
		try {
			computer.Open();
			log("[Hardware] Sensor monitor started.");
		} catch (Exception ex) {
			log(ex, "[Hardware] Failed to open LibreHardwareMonitor for sensors.");
		}

		var state = new SampleState();
		while (true) {
			var startTime = wCommon.getTimerMsLong();
			try {
				var wanted = isWanted;
				var metrics = sample(computer, state, wanted);
				_json = wanted ? (serialize(metrics, indent: false) ?? "") : "";
			} catch (Exception ex) {
				if (wCommon.isTimedout("HardwareMonitorSample", 60_000))
					log(ex, "[Hardware] Failed to sample sensors.");
			}
			var elapsedMs = wCommon.getTimerMsLong() - startTime;
			Thread.Sleep((int)Math.Clamp(_intervalMs - elapsedMs, 100, _intervalMs));
		}
	}

	/// <summary>
	/// Cross-cycle sampling state, kept on the sampler thread.
	/// </summary>
	class SampleState {
		/// <summary>Maximum observed temperature per device, keyed by LibreHardwareMonitor identifier.</summary>
		public readonly Dictionary<string, int> maxTemperatures = [];
		/// <summary>Previous cumulative byte counters and sample time per network adapter, keyed by the adapter's stable id.</summary>
		public readonly Dictionary<string, (long recvBytes, long sendBytes, long timeMs)> nicCounters = [];
		/// <summary>Cached physical-adapter verdict per adapter id, so the registry isn't read every cycle.</summary>
		public readonly Dictionary<string, bool> isPhysicalNic = [];
	}

	/// <summary>
	/// Builds the sampled hardware snapshot.
	/// </summary>
	static ClientHardwareLive sample(Computer computer, SampleState state, bool wanted) {
		var metrics = new ClientHardwareLive {
			cpus = [],
			gpus = [],
		};
		var disks = new List<ClientHardwareLiveDisk>();
		foreach (var hardware in computer.Hardware.ToList()) {
			var isCpu = hardware.HardwareType == HardwareType.Cpu;
			var isGpu = hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;
			var isStorage = hardware.HardwareType == HardwareType.Storage;
			if (isCpu || isGpu || (isStorage && wanted)) {
				try { hardware.Update(); }
				catch { continue; }

				if (isStorage) {
					disks.Add(new ClientHardwareLiveDisk {
						name = hardware.Name.Trim(),
						temperature = round(firstValue(hardware, SensorType.Temperature)),
						readBytesPerSec = (long)(value(hardware, SensorType.Throughput, "Read Rate") ?? 0),
						writeBytesPerSec = (long)(value(hardware, SensorType.Throughput, "Write Rate") ?? 0),
					});
				} else {
					var temperature = isCpu
						? (value(hardware, SensorType.Temperature, "Core Max") ??
							value(hardware, SensorType.Temperature, "Core (Tctl/Tdie)") ??
							value(hardware, SensorType.Temperature, "CPU Package") ??
							maxValue(hardware, SensorType.Temperature))
						: (value(hardware, SensorType.Temperature, "GPU Core") ?? maxValue(hardware, SensorType.Temperature));
					var temperatureInt = round(temperature);
					var key = hardware.Identifier.ToString();
					if (temperatureInt > 0)
						state.maxTemperatures[key] = Math.Max(temperatureInt, state.maxTemperatures.GetValueOrDefault(key));

					var item = new ClientHardwareLiveChip {
						name = hardware.Name,
						load = round(value(hardware, SensorType.Load, isCpu ? "CPU Total" : "GPU Core") ?? maxValue(hardware, SensorType.Load)),
						temperature = temperatureInt,
						maxTemperature = state.maxTemperatures.GetValueOrDefault(key),
					};
					if (isGpu) {
						var memoryUsed = value(hardware, SensorType.SmallData, "GPU Memory Used") ?? value(hardware, SensorType.SmallData, "D3D Dedicated Memory Used");
						var memoryTotal = value(hardware, SensorType.SmallData, "GPU Memory Total") ?? value(hardware, SensorType.SmallData, "D3D Dedicated Memory Total");
						item.memoryUsedBytes = (long)(memoryUsed.GetValueOrDefault() * 1024f * 1024f);
						item.memoryTotalBytes = (long)(memoryTotal.GetValueOrDefault() * 1024f * 1024f);
						metrics.gpus.Add(item);
					} else {
						metrics.cpus.Add(item);
					}
				}
			}
		}
		if (wanted == false) return metrics;
		metrics.disks = disks;
		var (totalMemoryBytes, availableMemoryBytes) = readMemoryStatus();
		metrics.memoryTotalBytes = totalMemoryBytes;
		metrics.memoryUsedBytes = Math.Max(0, totalMemoryBytes - availableMemoryBytes);
		metrics.drives = sampleDrives();
		metrics.nics = sampleNics(state);
		return metrics;
	}

	/// <summary>
	/// Collects live usage and capacity of fixed volumes.
	/// </summary>
	static List<ClientHardwareLiveDrive> sampleDrives() {
		var drives = new List<ClientHardwareLiveDrive>();
		foreach (var drive in DriveInfo.GetDrives()) {
			try {
				if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
				drives.Add(new ClientHardwareLiveDrive {
					name = drive.Name.TrimEnd('\\'),
					usedBytes = drive.TotalSize - drive.TotalFreeSpace,
					totalBytes = drive.TotalSize,
				});
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
		return drives;
	}

	/// <summary>
	/// Samples per-adapter receive/send throughput from cumulative interface counters, restricted to physical adapters carrying an IPv4 address.
	/// </summary>
	static List<ClientHardwareLiveNic> sampleNics(SampleState state) {
		var nics = new List<ClientHardwareLiveNic>();
		var nowMs = wCommon.getTimerMsLong();
		foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()) {
			try {
				if (adapter.OperationalStatus != OperationalStatus.Up) continue;
				if (adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
				var hasIpv4 = adapter.GetIPProperties().UnicastAddresses
					.Any(x => x.Address.AddressFamily == AddressFamily.InterNetwork);
				if (hasIpv4 == false) continue;
				if (state.isPhysicalNic.TryGetValue(adapter.Id, out var isPhysical) == false)
					state.isPhysicalNic[adapter.Id] = isPhysical = isPhysicalAdapter(adapter.Id);
				if (isPhysical == false) continue;
				var stats = adapter.GetIPStatistics();
				var recvBytes = stats.BytesReceived;
				var sendBytes = stats.BytesSent;
				var recvBytesPerSec = 0L;
				var sendBytesPerSec = 0L;
				// Adapter can appear, reset counters or disappear between cycles. Report 0 in those cases,
				// and clamp at 0 to tolerate occasional wrap-around.
				if (state.nicCounters.TryGetValue(adapter.Id, out var previous)) {
					var gapMs = nowMs - previous.timeMs;
					if (gapMs > 0 && gapMs <= _rateBaselineMaxMs) {
						var elapsedSeconds = (nowMs - previous.timeMs) / 1000.0;
						recvBytesPerSec = (long)(Math.Max(0, recvBytes - previous.recvBytes) / elapsedSeconds);
						sendBytesPerSec = (long)(Math.Max(0, sendBytes - previous.sendBytes) / elapsedSeconds);
					}
				}
				state.nicCounters[adapter.Id] = (recvBytes, sendBytes, nowMs);
				nics.Add(new ClientHardwareLiveNic {
					name = adapter.Description,
					recvBytesPerSec = recvBytesPerSec,
					sendBytesPerSec = sendBytesPerSec,
				});
			}
			catch (NetworkInformationException) { }
		}
		return nics;
	}

	/// <summary>
	/// Whether an adapter is a physical PCI/USB NIC, from its stack `\Connection\PnpInstanceID`.
	/// Software and virtual adapters expose `ROOT\` or another vendor-specific id and are rejected.
	/// </summary>
	static bool isPhysicalAdapter(string adapterId) {
		try {
			using var key = Registry.LocalMachine.OpenSubKey(
				@"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + adapterId + @"\Connection");
			var pnpInstanceId = key?.GetValue("PnPInstanceId") as string;
			return pnpInstanceId != null
				&& (pnpInstanceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)
					|| pnpInstanceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase));
		}
		catch (Exception ex) {
			log(ex, "[Hardware] Failed to read the network adapter PnP id. (id=" + adapterId + ")");
			return false;
		}
	}

	/// <summary>
	/// Finds one sensor value by type and name.
	/// </summary>
	static float? value(IHardware hardware, SensorType type, string name) {
		return hardware.Sensors.FirstOrDefault(x => x.SensorType == type && x.Name == name)?.Value;
	}

	/// <summary>
	/// Finds the first sensor value by type.
	/// </summary>
	static float? firstValue(IHardware hardware, SensorType type) {
		return hardware.Sensors.FirstOrDefault(x => x.SensorType == type && x.Value.HasValue)?.Value;
	}

	/// <summary>
	/// Finds the maximum sensor value by type.
	/// </summary>
	static float? maxValue(IHardware hardware, SensorType type) {
		var values = hardware.Sensors
			.Where(x => x.SensorType == type && x.Value.HasValue)
			.Select(x => x.Value!.Value)
			.ToList();
		return values.Count == 0 ? null : values.Max();
	}

	/// <summary>
	/// Rounds a sensor value to an integer.
	/// </summary>
	static int round(float? value) {
		if (value is not (> 0 and < 1000)) return 0;
		return (int)Math.Round(value.Value);
	}
}
