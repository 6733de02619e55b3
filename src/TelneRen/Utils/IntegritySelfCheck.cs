namespace TelneRen.Utils;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using static Kafe.Authenticode;
using static wLibrary.wLogger;

/// <summary>
/// Verifies the signature digests of our own binaries once at startup.
///
/// Runs once on a background thread to stay off the start path of the main loop. The names of mismatching files are
/// kept in <see cref="result"/> and written to the log.
/// </summary>
public static class IntegritySelfCheck {
	static int _started;
	public static volatile string result = "";

	/// <summary>
	/// Starts the one-shot background self-check. Safe to call repeatedly; only the first call does any work.
	/// </summary>
	public static void start() {
		if (Interlocked.Exchange(ref _started, 1) != 0) return;
		new Thread(run) { IsBackground = true, Name = "IntegritySelfCheck" }.Start();
	}

	/// <summary>
	/// Checks the .dll and .exe files in our own directory for signature digest mismatches.
	/// </summary>
	static void run() {
		try {
			var directory = AppContext.BaseDirectory;
			var bad = new List<string>();
			foreach (var path in Directory.EnumerateFiles(directory, "*.*")
				.Where(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))) {
				if (isBadDigest(path)) bad.Add(Path.GetFileName(path));
			}

			result = string.Join(", ", bad);
			if (bad.Count > 0) {
				log("[Integrity] Corrupt binaries detected (signature digest mismatch): " + result);
			} else {
				log("[Integrity] Self-check passed.");
			}
		}
		catch (Exception ex) {
			log(ex, "[Integrity] Self-check failed.");
		}
	}
}
