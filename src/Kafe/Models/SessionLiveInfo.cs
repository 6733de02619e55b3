namespace Kafe;

/// <summary>
/// 서버가 보낸 좌석의 이용 세션. Store 가 JSON 으로 받는다.
/// </summary>
public class SessionLiveInfo
{
    // "local-unlock" 은 핀코드로 연 로컬 세션
    public string? _id { get; set; }
    public string? sessionToken { get; set; }
    public string? loginId { get; set; }
    public string name { get; set; } = "";
    public string unifiedId { get; set; } = "";
    public bool isStaff { get; set; }
    public int seatNumber { get; set; }
    public string seatName { get; set; } = "";

    // 대기 상태
    public SessionState state { get; set; }
    public int pendingReason { get; set; }  // PendingReason
    public long pendingSinceMs { get; set; }

    public int seatMoveWaitMinutes { get; set; }
    public int chargeWaitMinutes { get; set; }
    public bool chargeWaitHeld { get; set; }
    public int pauseMinutes { get; set; }

    // 화면 잠금. 서버에서 해제된 직후와 서버 잠금이 오기 전까지는 0
    public long screenLockMs { get; set; }
    public long autoEndMs { get; set; }

    // 요금 (시간당 원, 분·원 단위 누적)
    public long hourlyRate { get; set; }
    public long switchRate { get; set; }
    public long settledMinuteVnd { get; set; }
    public long settledMinutes { get; set; }
    public long segmentStartMs { get; set; }
    public long comboSwitchMs { get; set; }
    public long minimumCharge { get; set; }
    public long walletMain { get; set; }
    public long walletBonus { get; set; }
    public long chargedVnd { get; set; }
    public bool endOnDisconnect { get; set; }
    public int graceMinutes { get; set; }

    // 이용 중인 조합
    public string comboName { get; set; } = "";
    public int comboType { get; set; }
    public int comboFromMinute { get; set; }
    public int comboToMinute { get; set; }
    public int comboDurationMinutes { get; set; }

    // 서버가 주문이 바뀔 때 올린다
    public long productOrderStamp { get; set; }
    // 서버가 메시지가 바뀔 때 올린다
    public long messageStamp { get; set; }
}
