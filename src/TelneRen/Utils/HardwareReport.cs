namespace TelneRen.Utils;

using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Kafe;
using TelneRen.Models;

using static wLibrary.wCommon;
using static wLibrary.wJson;
using static wLibrary.wLogger;

/// <summary>
/// Enumerates hardware from WMI and sends one structured device list to the counter when connected.
/// </summary>
public static class HardwareReport {
	const int _retryMs = 60_000;
	const int _slowRetryMs = 600_000;
	const int _fastRetryCount = 3;
	const int _firstSendSpreadMs = 5_000;
	static int _started;

	/// <summary>
	/// Cached serialized JSON, maintained between cycles; sends are retried until the counter acknowledges.
	/// </summary>
	static volatile byte[] _json;
	static volatile bool _isSending;
	static volatile bool _isDone;
	static int _failures;
	/// <summary>
	/// Earliest time that the next send attempt should happen.
	/// </summary>
	static long _nextTryTime;

	/// <summary>
	/// Starts the background collector.
	/// </summary>
	public static void start() {
		if (Interlocked.Exchange(ref _started, 1) != 0) return;
		new Thread(run) { IsBackground = true, Name = "HardwareReport" }.Start();
	}

	static void run() {
		try {
			var (canUseMsr, requestedBy) = PawnIo.ensure();

			var info = HardwareCollector.collect(requestedBy);
			var json = serialize(info, indent: false);
			if (json == null) { log("[Hardware] Failed to serialize hardware info."); return; }
			_nextTryTime = getTimerMsLong() + Random.Shared.Next(_firstSendSpreadMs);
			_json = Encoding.UTF8.GetBytes(json);
		}
		catch (Exception ex) {
			log(ex, "[Hardware] Failed to collect hardware info.");
		}
		finally {
			HardwareMonitor.start();
		}
	}

	/// <summary>
	/// Sends the cached hardware report when the client is connected.
	/// </summary>
	public static void tick() {
		if (_isDone || _isSending) return;
		var json = _json;
		if (json == null) return;
		if (Store.isConnected == false) return;
		if (getTimerMsLong() < _nextTryTime) return;
		_isSending = true;
		_ = sendAsync(json);
	}

	static async Task sendAsync(byte[] json) {
		try {
			var result = await Wmsc.reportHardwareAsync(json);
			switch (result) {
				case ClientHardwareResult.Ok: {
					_isDone = true;
					log("[Hardware] Reported to the counter. (bytes=" + json.Length + ")");
					break;
				}
				case ClientHardwareResult.Invalid: {
					_isDone = true;
					log("[Hardware] The counter rejected the hardware report. (bytes=" + json.Length + ")");
					break;
				}
				default: {
					_failures++;
					_nextTryTime = getTimerMsLong() + (_failures <= _fastRetryCount ? _retryMs : _slowRetryMs);
					log($"[Hardware] Failed to report to the counter. (result={result?.ToString() ?? "timeout"}, failures={_failures})");
					break;
				}
			}
		}
		catch (Exception ex) {
			_failures++;
			_nextTryTime = getTimerMsLong() + _slowRetryMs;
			log(ex, "[Hardware] Failed to report to the counter.");
		}
		finally {
			_isSending = false;
		}
	}
}
