using Kafe;
using TelneRen.Models;
using wLibrary;

namespace TelneRen.Utils
{
    // 핀코드로 연 좌석을 counter 에 닿는 대로 한 번 알린다. counter 가 연 세션이 로컬 세션을 대신한다.
    public static class UnlockWatcher
    {
        static int _pending;  // 1 = 알릴 것이 있다
        static int _isSending;

        public static void request() => Interlocked.Exchange(ref _pending, 1);

        public static void clear() => Interlocked.Exchange(ref _pending, 0);

        public static void onLive()
        {
            if (Volatile.Read(ref _pending) == 0 || Store.unlockLocal == null) return;
            if (Interlocked.Exchange(ref _isSending, 1) != 0) return;
            _ = sendAsync();
        }

        static async Task sendAsync()
        {
            try
            {
                var result = await Wmsc.unlockOpenAsync();
                if (result == null) return;  // 다음 응답 때 다시 보낸다
                clear();
                wLogger.log($"[Unlock] Told the counter that the seat was opened with the unlock password. (result={result})");
            }
            finally
            {
                Interlocked.Exchange(ref _isSending, 0);
            }
        }
    }
}
