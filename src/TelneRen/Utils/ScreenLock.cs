using System;
using Kafe;
using wLibrary;

namespace TelneRen.Utils
{
    // 좌석의 화면 잠금.
    // 잠금·해제는 counter에서 하고, 이 기기가 서버에서 가져와 적용한다.
    //
    // 서버에서 해제된 직후와 서버 잠금이 오기 전까지는 현재 좌석 정보의 screenLockMs 가 0이다.
    //   → 잠금·해제 시각을 기억해 둔다. 새 잠금이 오거나 새 좌석으로 갈 때까지 쓴다.
    // 좌석에서 푼 해제는 counter 에 알린다.

    public static class ScreenLock
    {
        // 서버 시각이 잠금 시각을 이만큼 넘기 전까지는 0 을 아직 반영 전으로 본다.
        const long _staleSlackMs = 2_000;
        const int _syncIntervalMs = 2_000;

        static string _sessionId = "";
        static long _lockedMs;
        static long _lockedAutoEndMs; // 화면 잠금 시각에서 파생된 자동 종료 시각
        static long _unlockedMs;

        static PendingSync _pending;
        static bool _isSyncing;

        sealed class PendingSync
        {
            public string sessionToken = "";
            public long lockMs;
            public ClientScreenLockMode mode;
            public string pwHash = "";
            public string legacyHash = "";
        }

        // 잠금 상태가 바뀌었다.
        public static event Action changed;

        // 현재 사용자가 해제하지 않으면 잠긴 상태를 유지한다.
        public static bool isLocked(SessionLiveInfo session)
        {
            if (session == null || session.isStaff)
            {
                return false;
            }

            if ((session._id ?? "") != _sessionId)
            {
                return session.screenLockMs != 0;
            }

            long serverValue = session.screenLockMs;
            if (serverValue == 0)
            {
                // 잠금을 알았는데 서버가 아직 반영하지 않았으면 잠시 잠긴 것으로 본다.
                return _lockedMs != 0 && isStale(_lockedMs);
            }

            // 좌석에서 푼 잠금과 같은 시각이면 해제된 것이다.
            return serverValue != _unlockedMs;
        }

        public static long getLockMs(SessionLiveInfo session)
        {
            if (session.screenLockMs == 0)
            {
                return (session._id ?? "") == _sessionId ? _lockedMs : 0;
            }

            return session.screenLockMs;
        }

        public static long getAutoEndMs(SessionLiveInfo session)
        {
            if (session == null || !isLocked(session))
            {
                return 0;
            }

            if (session.screenLockMs == 0)
            {
                return _lockedAutoEndMs;
            }

            return session.autoEndMs;
        }

        // 잠금이 왔다.
        public static void onLocked(SessionLiveInfo session, long lockMs, long autoEndMs)
        {
            reset(session._id ?? "");
            _lockedMs = lockMs;
            _lockedAutoEndMs = autoEndMs;
            changed?.Invoke();
        }

        public static void onUnlocked(SessionLiveInfo session, long lockMs)
        {
            reset(session._id ?? "");
            _unlockedMs = lockMs;
            changed?.Invoke();
        }

        // 좌석에서 해제했다. counter 에 알린다.
        public static void unlockLocally(SessionLiveInfo session, long lockMs, ClientScreenLockMode mode,
            string pwHash = "", string legacyHash = "")
        {
            reset(session._id ?? "");
            _unlockedMs = lockMs;
            _pending = new PendingSync
            {
                sessionToken = session.sessionToken ?? "",
                lockMs = lockMs,
                mode = mode,
                pwHash = pwHash,
                legacyHash = legacyHash,
            };

            wLogger.log($"[ScreenLock] Unlocked on the seat. Will tell the counter. (sessionId={session._id}, mode={mode})");
            changed?.Invoke();
            trySync(session);
        }

        public static void onStoreChanged(SessionLiveInfo session)
        {
            if (session == null || (session._id ?? "") != _sessionId)
            {
                if (_sessionId.Length > 0)
                {
                    reset("");
                }

                return;
            }

            long lockMs = session.screenLockMs;
            if (_lockedMs != 0)
            {
                // 서버 값이 왔거나 반영을 기다릴 시간이 지났으면 기억한 잠금을 버린다.
                if (lockMs != 0 || !isStale(_lockedMs))
                {
                    _lockedMs = 0;
                }
            }

            if (_unlockedMs != 0 && lockMs != _unlockedMs)
            {
                // 서버 잠금 시각이 좌석에서 푼 잠금과 다르다 — 해제를 잊는다
                _unlockedMs = 0;
                _pending = null;
            }

            trySync(session);
        }

        // 서버에 못 닿았으면 기다리다가 새 좌석 정보가 오면 다시 보낸다.
        static void trySync(SessionLiveInfo session)
        {
            PendingSync pending = _pending;
            if (pending == null || _isSyncing || !Models.Store.isConnected)
            {
                return;
            }

            if (!wCommon.isTimedout(nameof(ScreenLock) + "Sync", _syncIntervalMs))
            {
                return;
            }

            _ = syncAsync(session._id ?? "", pending);
        }

        static async System.Threading.Tasks.Task syncAsync(string sessionId, PendingSync pending)
        {
            _isSyncing = true;
            try
            {
                ClientScreenLockResult? result = await Wmsc.screenUnlockAsync(
                    pending.sessionToken, sessionId, pending.lockMs, pending.mode,
                    pending.pwHash, pending.legacyHash);
                if (!ReferenceEquals(_pending, pending))
                {
                    return; // 응답을 받는 사이 상태가 바뀌었다
                }

                if (result == null)
                {
                    return; // 서버에 못 닿음 — 좌석에서는 이미 잠금을 풀었으니 보내기를 이어간다
                }

                switch (result.Value)
                {
                    case ClientScreenLockResult.Ok:
                        _pending = null;
                        wLogger.log($"[ScreenLock] Told the counter about the unlock on the seat. (sessionId={sessionId}, mode={pending.mode})");
                        break;
                    case ClientScreenLockResult.BadPassword:
                        // 틀린 비밀번호로 푼 잠금이므로 잠긴 상태로 되돌린다.
                        wLogger.log("[ScreenLock] The counter rejected the password used on the seat. Locking again. (sessionId=" + sessionId + ")");
                        _pending = null;
                        _unlockedMs = 0;
                        changed?.Invoke();
                        break;
                    case ClientScreenLockResult.DbError:
                    case ClientScreenLockResult.Throttled:
                        break; // 일시적인 실패 — 다음에 다시 보낸다
                    default:
                        _pending = null;
                        break;
                }
            }
            catch (System.Exception e)
            {
                wLogger.log(e, "[ScreenLock] Failed to tell the counter about the unlock on the seat. (sessionId=" + sessionId + ")");
            }
            finally
            {
                _isSyncing = false;
            }
        }

        // 서버 시각이 아직 잠금 시각 + 여유 안에 있는지.
        static bool isStale(long ms)
        {
            return (Models.Store.current?.serverNowMs ?? 0) < ms + _staleSlackMs;
        }

        static void reset(string sessionId)
        {
            _sessionId = sessionId;
            _lockedMs = 0;
            _lockedAutoEndMs = 0;
            _unlockedMs = 0;
            _pending = null;
        }

        // 무제한(long.MaxValue)은 "-" 로 표시한다
        public static string formatRemain(long ms)
        {
            if (ms == long.MaxValue)
            {
                return "-";
            }

            long totalSeconds = ms <= 0 ? 0 : (ms + 999) / 1000;
            long hours = totalSeconds / 3600;
            long mins = (totalSeconds / 60) % 60;
            long secs = totalSeconds % 60;
            return $"{hours}:{mins:D2}:{secs:D2}";
        }
    }
}
