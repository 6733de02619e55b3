using System;
using System.Diagnostics;
using Kafe;
using wLibrary;

namespace TelneRen.Utils
{
    // 기준 시각.
    // 남은 시간·사용금액은 서버 기준 시각으로 계산해야 기기마다 시계가 달라도 값이 같다
    // (서버가 보낸 시각 + 마지막 동기화 이후 경과 시간. 서버에 다시 물어보지 않는다)

    public static class ServerClock
    {
        static readonly object _lock = new object();

        static long _baseServerMs; // 마지막으로 받은 서버 시각 (epoch ms, = 서버 UTC)
        static long _baseTicks; // 이 기기의 stopwatch 시각 (= 기준 시각)
        static bool _isSynced;

        // 서버 시각을 받은 적이 있는지.
        // 받기 전에는 기기 시각으로 계산한다
        public static bool isSynced
        {
            get { lock (_lock) { return _isSynced; } }
        }

        // 서버 시각을 받아 기준을 새로 잡는다. 응답을 받은 시점이 서버 현재 시각 (RTT/2 는 무시).
        // 가게 시간대도 함께 받는다.
        public static void sync(long serverNowMs, string storeTimeZoneId)
        {
            applyZone(storeTimeZoneId ?? "");
            if (serverNowMs <= 0)
            {
                return;
            }

            lock (_lock)
            {
                _baseServerMs = serverNowMs;
                _baseTicks = Stopwatch.GetTimestamp();
                _isSynced = true;
            }
        }

        // 기준 시각 (epoch ms). 서버 시각을 받기 전에는 기기 시각
        public static long nowMs()
        {
            lock (_lock)
            {
                if (!_isSynced)
                {
                    return Billing.toEpochMs(System.DateTime.UtcNow);
                }

                return _baseServerMs + toMs(Stopwatch.GetTimestamp() - _baseTicks);
            }
        }

        // 마지막 동기화 이후 경과 시간 (ms). 연결 끊김 판단에 쓴다.
        // stopwatch 기반이라 기기 시각을 바꿔도 흔들리지 않는다.
        public static long sinceLastSyncMs()
        {
            lock (_lock)
            {
                if (!_isSynced)
                {
                    return 0;
                }

                return toMs(Stopwatch.GetTimestamp() - _baseTicks);
            }
        }

        // 가게 시각으로 변환한다. 좌석 기기의 시간대를 따르지 않는다.
        static readonly object _zoneLock = new object();
        static string _storeZoneId = "";
        static volatile TimeZoneInfo _storeZone = TimeZoneInfo.Local;

        // 시각을 받을 때마다 함께 받는다.
        static void applyZone(string id)
        {
            lock (_zoneLock)
            {
                if (id == _storeZoneId)
                {
                    return;
                }

                _storeZoneId = id;
                if (id.Length == 0)
                {
                    _storeZone = TimeZoneInfo.Local;
                    return;
                }

                try
                {
                    _storeZone = TimeZoneInfo.FindSystemTimeZoneById(id);
                    wLogger.log($"[Clock] Applied the store time zone. (id={id}, seatZone={TimeZoneInfo.Local.Id})");
                }
                catch (System.Exception e)
                {
                    _storeZone = TimeZoneInfo.Local;
                    wLogger.log(e, "[Clock] Failed to find the store time zone. (id=" + id + ")");
                }
            }
        }

        public static DateTime toStoreTime(long epochMs)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(Billing.fromEpochMs(epochMs), _storeZone);
        }

        public static DateTime storeToday()
        {
            return toStoreTime(nowMs()).Date;
        }

        static long toMs(long ticks)
        {
            return ticks * 1000 / Stopwatch.Frequency;
        }
    }
}
