/*
 * Saves the store's unlock key to settings when a live report carries a new non-empty key. An
 * empty key from the store never erases the one already saved.
 */
using TelneRen.Models;
using wLibrary;

namespace TelneRen.Utils
{
    // 매장 해제 키를 설정에 남겨 counter 없이도 핀코드가 통하게 한다.
    public static class UnlockKey
    {
        static readonly object _lock = new();

        public static void onLive(Store store)
        {
            string key = store.clientUnlockKey ?? "";
            lock (_lock)
            {
                if (key.Length == 0 || key == Global.settings.unlockKey) return;
                Global.settings.unlockKey = key;
                Global.settings.save();
            }
            wLogger.log("[Unlock] Kept the store's unlock key.");
        }
    }
}
