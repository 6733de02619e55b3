/*
 * Keeps a list in offline-end.json of sessions that ended while the counter was unreachable, and
 * reports them once the counter answers. record and the sender share the file under _lock, and
 * _isSending lets only one send loop run at a time. When the list becomes empty the file is
 * deleted, so onLive does nothing while the file is absent.
 */
using System.IO;
using System.Text.Json;
using Kafe;
using wLibrary;

namespace TelneRen.Utils
{
    // 연결이 끊긴 동안 끝낸 세션. 파일에 적어 두었다가 counter 에 닿으면 알리고 지운다.
    public static class OfflineEnd
    {
        public record Entry(string sessionId, long endedAtMs);

        static readonly object _lock = new();
        static int _isSending;
        static string path => Path.Combine(AppFolders.rootDirectory, "offline-end.json");

        public static void record(string sessionId, long endedAtMs)
        {
            if (string.IsNullOrEmpty(sessionId)) return;
            lock (_lock)
            {
                var list = read();
                // A second end for the same session replaces the first, so only the later
                // timestamp is kept.
                list.RemoveAll(i => i.sessionId == sessionId);
                list.Add(new Entry(sessionId, endedAtMs));
                write(list);
            }
            wLogger.log($"[Session] Recorded an offline end. (sessionId={sessionId}, endedAtMs={endedAtMs})");
        }

        // 좌석 상태를 받았다 — counter 에 닿는다.
        public static void onLive(SessionLiveInfo? session)
        {
            lock (_lock)
            {
                if (!File.Exists(path)) return;
            }
            // Only one send loop runs at a time. A call during a send returns at once, and a later
            // live report picks up whatever is left.
            if (Interlocked.Exchange(ref _isSending, 1) != 0) return;
            _ = sendAsync();
        }

        static async Task sendAsync()
        {
            try
            {
                List<Entry> list;
                lock (_lock) list = read();
                foreach (var entry in list)
                {
                    var result = await Wmsc.offlineEndAsync(entry.sessionId, entry.endedAtMs);
                    if (result == null || result == SessionEndResult.DbError) return;  // 다음에 다시
                    // Any result other than no answer or DbError, including a rejection, is taken
                    // as final and removes the entry.
                    lock (_lock)
                    {
                        // The file is read again under the lock, so an end recorded during the
                        // await is kept.
                        var left = read();
                        left.RemoveAll(i => i.sessionId == entry.sessionId);
                        write(left);
                    }
                    wLogger.log($"[Session] Told the counter about an offline end. (sessionId={entry.sessionId}, result={result})");
                }
            }
            finally
            {
                Interlocked.Exchange(ref _isSending, 0);
            }
        }

        static List<Entry> read()
        {
            try
            {
                // A missing file reads as an empty list. An unreadable file is logged and also
                // treated as empty, and the next write replaces it.
                return File.Exists(path) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path)) ?? new() : new();
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Session] Failed to read the offline ends.");
                return new();
            }
        }

        static void write(List<Entry> list)
        {
            if (list.Count == 0) File.Delete(path);
            else File.WriteAllText(path, JsonSerializer.Serialize(list));
        }
    }
}
