/*
 * Provides client identity values through static properties: the app version, the OS description,
 * the machine name, a MAC string and uptime. The OS description and machine name are read once and
 * then served from fields. The MAC is also cached, but refreshMac can be called at any time to
 * read it again and replace the cached value.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using wLibrary;

namespace TelneRen.Utils {
    public static class ClientInfo {
        public static string version {
            get { return Global.version; }
        }
        public static string osVersion {
            get {
                if (_osVersion == null) {
                    _osVersion = RuntimeInformation.OSDescription;
                }
                return _osVersion;
            }
        }
        public static string machineName {
            get {
                if (_machineName == null) {
                    _machineName = Environment.MachineName;
                }
                return _machineName;
            }
        }
        public static string mac {
            get {
                if (_mac == null) {
                    // The first read goes through refreshMac, which stores the value so later
                    // reads use the cache.
                    return refreshMac();
                }
                return _mac;
            }
        }

        // Get one valid MAC and log the change
        public static string refreshMac() {
            var adapters = new System.Collections.Generic.List<string>();
            string mac = Ip.getMac(adapters);
            // Logs only when the value changes. On the first call `_mac` is null, so any non-null
            // result is logged.
            if (mac != _mac) {
                wLogger.log($"[Ip] MAC for the counter. (mac={mac}, adapters={string.Join("; ", adapters)})");
            }
            _mac = mac;
            return mac;
        }

        // Elapsed time in seconds since boot
        public static long elapsedSec {
            // The millisecond tick count is divided by 1000 with integer truncation, so 12,999 ms
            // gives 12.
            get { return Environment.TickCount64 / 1000; }
        }

        private static string? _osVersion = null;
        private static string? _machineName = null;
        // Volatile: read and written without a lock from different threads
        private static volatile string? _mac = null;
    }
}
