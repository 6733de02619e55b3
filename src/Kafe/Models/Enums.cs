/*
 * Enums and constants shared with counter for session state, seats, payments, accounts, charge
 * requests, orders and messages. Several enum names double as text keys: ChargeRequestState
 * through "ChargeState_", PayMethod through "PayMethod_", and unhandled ClientLoginResult values
 * through "Login_Result". Renaming a member therefore needs the matching text entry renamed too.
 */
namespace Kafe;

// counter 와 주고받는 상태·결과 값

public enum SessionState { Active, Pending }

// SessionLiveInfo.pendingReason 의 값
public static class PendingReason
{
    /// <summary>
    /// Plain int constants matching the int field SessionLiveInfo.pendingReason. A value of 0 means
    /// the session is not pending.
    /// </summary>
    public const int None = 0;
    public const int Paused = 1;
    public const int SeatMove = 2;
    public const int ChargeWait = 3;
}

public enum SessionEndResult { Ok, NotFound, Forbidden, DbError }

/// <summary>
/// Stored in a byte, and None is 0.
/// </summary>
public enum SeatBlock : byte { None, Reserved, Blocked }
public enum SeatMoveMode { Guest, Cancel }
public enum SeatMoveResult { Ok, Forbidden, NotAllowed, NotFound, HasCombo, NotPending, DbError }
public enum SeatPowerCommand { None, Restart, Shutdown }

public enum ClientPauseResult { Ok, Forbidden, NotAllowed, NotFound, AlreadyPending, DbError }
public enum ClientScreenLockMode { UnlockPassword, UnlockStaffKey }
public enum ClientScreenLockResult { Ok, BadPassword, Forbidden, NotAllowed, NotFound, DbError, Throttled }

/// <summary>
/// PayMethods casts int codes to this enum, so the numeric order of the members is part of the
/// data. None is not offered in PayMethods.clientOptions.
/// </summary>
public enum PayMethod { None, Cash, Bank, Card, Wallet }

/// <summary>
/// LoginWindow handles Ok, NotFoundOrBadPassword and PasswordNotSet itself. Every other value is
/// shown through its text key.
/// </summary>
public enum ClientLoginResult { Ok, NotFoundOrBadPassword, PasswordNotSet, SeatNotFound, SeatInUse, Forbidden, Throttled }
public enum ClientAccountResult { Ok, Duplicate, InvalidInput, NotFoundOrBadPassword, AlreadyLinked, CentralUnreachable, Forbidden }
public enum ClientUnifiedAccountLinkMode { Create, Link }
public enum ClientPasswordSetResult { Ok, AlreadySet, NotFound, Throttled }
public enum ClientProfileResult { Ok, NotAllowed, Forbidden, NotFound, BadPassword, Throttled, InvalidInput, UnifiedBadPassword, UnifiedUnreachable }

public enum ChargeRequestKind { Charge, Combo }
public enum ChargeRequestMode { List, Ensure, Cancel }
/// <summary>
/// Each member needs a "ChargeState_" text entry for ChargeRequestStates.getName.
/// </summary>
public enum ChargeRequestState { Pending, Approving, Approved, Rejected, Canceled, Expired }
public enum ChargeRequestResult { Ok, Forbidden, Throttled, DbError, InvalidRequest, AlreadyDone, NotActivated, NotSellable, AlreadyOwned, Insufficient, NoRoomWhileInUse, TooMany, SeatNotFound, NotCancelable }

public enum ClientComboListResult { Ok, Forbidden, SeatNotFound }
public enum ClientProductListResult { Ok, Forbidden, SeatNotFound }

public enum ProductOrderMode { List, Ensure, Cancel }
public enum ProductOrderKind { SeatOrder, CounterSale, Gift, ComboGift }
public enum ProductOrderState { Pending, Preparing, Done, Canceled }
public enum ProductOrderCanceledBy { None, Customer, Counter }
public enum ProductOrderResult { Ok, Forbidden, Throttled, EmptyOrder, DbError, InvalidRequest, NotSellable, SeatNotFound, TooMany, NotCancelable }

// 조합의 조건: 이용 시간(분) 또는 하루 중 시간대
public enum ComboType { Duration, TimeWindow }

public enum MessageResult { Ok, EmptyText, TooLong, Throttled, Forbidden, DbError }
public enum ClientHardwareResult { Ok, Invalid }
public enum ClientUnlockResult { Ok, NotFound, DbError }
