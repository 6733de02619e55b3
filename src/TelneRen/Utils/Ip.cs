namespace TelneRen.Utils;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using static wLibrary.wCommon;
using static wLibrary.wLogger;

/// <summary>
/// Resolves local network identifiers for logon and account hashing.
/// </summary>
public static class Ip {
	const int _macBytesLength = 6;

	/// <summary>
	/// Returns all usable local IPv4 addresses on active network interfaces.
	/// </summary>
	public static List<uint> getCandidateIpv4s() {
		var candidates = new List<uint>();
		try {
			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
				if (nic.OperationalStatus != OperationalStatus.Up) continue;
				if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
				foreach (var unicast in nic.GetIPProperties().UnicastAddresses) {
					if (isUsableIpv4(unicast) == false) continue;
					candidates.Add(ipBytesToIpUInt(unicast.Address.GetAddressBytes()));
				}
			}
		}
		catch (Exception ex) {
			log(ex, "[Ip] Failed to query local IPv4 addresses.");
		}

		return candidates.Distinct().Order().ToList();
	}

	/// <summary>
	/// Returns a stable hardware-derived identifier from the best available MAC address.
	/// Sorting decides the winner so the result cannot change between launches when several candidates exist.
	/// </summary>
	public static string getMac(List<string>? adapters = null) {
		// Online, usable adapters first.
		var macsUp = new SortedSet<string>();
		// Adapters that are up but have no usable IPv4 address.
		var macsDown = new SortedSet<string>();
		// Offline real adapters.
		var macsRealOff = new SortedSet<string>();
		// Virtual adapters are lowest priority.
		var macsVirt = new SortedSet<string>();
		try {
			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
				if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
				var mac = nic.GetPhysicalAddress().GetAddressBytes();
				if (mac.Length != _macBytesLength) continue;
				var macString = bytesToHexString(mac);
				if (string.IsNullOrEmpty(macString)) continue;
				var isVirt = isVirtualMac(mac);
				(isVirt ? macsVirt : macsRealOff).Add(macString);
				var hasUsableIpv4 = nic.GetIPProperties().UnicastAddresses.Any(isUsableIpv4);
				if (nic.OperationalStatus == OperationalStatus.Up && hasUsableIpv4)
					(isVirt ? macsVirt : macsUp).Add(macString);
				else if (nic.OperationalStatus == OperationalStatus.Up)
					(isVirt ? macsVirt : macsDown).Add(macString);
				adapters?.Add(nic.Name + "|" + nic.NetworkInterfaceType + "|" + nic.OperationalStatus + "|" + macString + "|" + (hasUsableIpv4 ? "ipv4" : "-"));
			}
		}
		catch (Exception ex) {
			log(ex, "[Ip] Failed to query MAC address.");
		}
		return macsUp.FirstOrDefault() ?? macsDown.FirstOrDefault() ?? macsRealOff.FirstOrDefault() ?? macsVirt.FirstOrDefault() ?? "";
	}

	/// <summary>
	/// Usable adapters are real network interfaces, not loopback/tunnel and have an IPv4 address that is not APIPA.
	/// </summary>
	static bool isUsableIpv4(UnicastIPAddressInformation unicast) {
		if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) return false;
		var bytes = unicast.Address.GetAddressBytes();
		return bytes[0] != 169 || bytes[1] != 254;
	}
}
