/*
 * Opens the seat locally as a staff session with the fixed id local-unlock and flags UnlockWatcher
 * to tell the counter. cancel clears that flag before dropping the local session.
 */
using Kafe;
using TelneRen.Models;
using wLibrary;

namespace TelneRen.Utils
{
    // 매장 해제 비밀번호로 로그인 화면에서 좌석을 연다. counter 가 없어도 로컬 세션으로 쓴다.
    public static class UnlockOpen
    {
        public const string sessionId = "local-unlock";

        public static void open()
        {
            var me = Store.current?.clientMe;
            wLogger.log("[Unlock] Opened the seat with the store unlock password.");
            // Without store data for this seat, the seat number is 0 and the name is empty.
            Store.setUnlockLocal(new SessionLiveInfo
            {
                _id = sessionId,
                loginId = "",
                isStaff = true,
                seatNumber = me?.seatNumber ?? 0,
                seatName = me?.seatName ?? "",
                segmentStartMs = ServerClock.nowMs(),
            });
            UnlockWatcher.request();
        }

        public static void cancel()
        {
            UnlockWatcher.clear();
            Store.clearUnlockLocal();
        }
    }
}
