using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Kafe;
using static Wmsc;
using wLibrary;

namespace TelneRen.Utils {
    // Keeps track of the customer's charge requests. Creates pending requests
    // at the server, polls at a regular interval, and notifies the result asynchronously.
    public static class ChargeRequestWatcher {
        private const int _intervalMs = 2000;

        // Raised on the UI thread.
        public static event Action<ChargeRequestInfo>? resolved;
        public static event Action<List<ChargeRequestInfo>>? listChanged;

        public static List<ChargeRequestInfo> list { get; private set; } = new List<ChargeRequestInfo>();

        private static DispatcherTimer? _timer;
        private static string _sessionToken = "";
        private static bool _isSending = false;
        private static string _pendingChargeId = "";
        private static ChargeRequestKind _pendingKind = ChargeRequestKind.Charge;
        private static long _pendingAmount = 0;
        private static PayMethod _pendingMethod = PayMethod.None;
        private static string _pendingComboId = "";
        // Id of the wallet purchase, kept until its result is known so that a retry reuses the same id
        private static string _walletBuyId = "";
        private static string _walletBuyComboId = "";
        private static readonly HashSet<string> _resolvedIds = new HashSet<string>();
        // Incremented on user operations and session changes. A poll response started before the operation is discarded.
        private static int _epoch = 0;
        // The first response is used as a baseline and raises no resolved notifications.
        private static bool _isSeeded = false;

        public static string sessionToken {
            get { return _sessionToken; }
        }

        public static void begin(string sessionToken) {
            // Calling again with the same token keeps notification state and any pending request.
            if (_sessionToken != sessionToken) {
                reset();
            }
            _sessionToken = sessionToken;
            _ = refreshAsync();
        }

        public static void reset() {
            stopTimer();
            _sessionToken = "";
            _pendingChargeId = "";
            _pendingKind = ChargeRequestKind.Charge;
            _pendingAmount = 0;
            _pendingMethod = PayMethod.None;
            _pendingComboId = "";
            _walletBuyId = "";
            _walletBuyComboId = "";
            _resolvedIds.Clear();
            _isSeeded = false;
            // Causes responses to refreshAsync and tickAsync started before the reset to be
            // discarded.
            _epoch++;
            list = new List<ChargeRequestInfo>();
        }

        // Create a pending request and start polling. Possible synchronous results are Throttled/DbError/Forbidden
        // (the final results come from the polling responses)
        public static async Task<ChargeRequestResult> requestAsync(ChargeRequestKind kind, long amount, PayMethod method, string comboId = "") {
            if (_sessionToken.Length == 0) {
                return ChargeRequestResult.Forbidden;
            }
            // Only one request can be pending at a time. It is cleared once it appears in the list
            // or the server rejects it.
            if (_pendingChargeId.Length > 0) {
                return ChargeRequestResult.Throttled;
            }
            // Invalidates polls already in flight, so their older list cannot overwrite the one
            // returned here.
            _epoch++;
            _pendingChargeId = ObjectIdText.create();
            _pendingKind = kind;
            _pendingAmount = amount;
            _pendingMethod = method;
            _pendingComboId = comboId;
            string token = _sessionToken;
            var wmscResult = await chargeRequestAsync(ChargeRequestMode.Ensure, kind, token, _pendingChargeId,
                amount, method, comboId);
            // On a failed send the pending id stays set and the timer starts, so each tick resends
            // Ensure with the same id until it shows up in the list. Until then, new requests
            // return Throttled.
            if (wmscResult == null) {
                startTimer();
                return ChargeRequestResult.DbError;
            }
            // The session changed while waiting: the previous session's list is not applied
            if (token != _sessionToken) {
                return wmscResult.Value.result;
            }
            apply(wmscResult.Value.list);
            // Cleared on rejection so the caller can make a new request.
            if (wmscResult.Value.result != ChargeRequestResult.Ok) {
                _pendingChargeId = "";
                _pendingComboId = "";
                return wmscResult.Value.result;
            }
            startTimer();
            return ChargeRequestResult.Ok;
        }

        // Buy the combo using the wallet balance. Retries for the same combo reuse the same id
        public static async Task<ChargeRequestResult> buyComboWithWalletAsync(string comboId) {
            if (_sessionToken.Length == 0) {
                return ChargeRequestResult.Forbidden;
            }
            if (comboId.Length == 0) {
                return ChargeRequestResult.InvalidRequest;
            }
            // Generate new only when the combo is different from the previous one
            if (_walletBuyId.Length == 0 || _walletBuyComboId != comboId) {
                _walletBuyId = ObjectIdText.create();
                _walletBuyComboId = comboId;
            }
            // This does not change the epoch or apply the returned list. The list updates on the
            // next poll or refresh.
            var wmscResult = await chargeRequestAsync(ChargeRequestMode.Ensure, ChargeRequestKind.Combo, _sessionToken,
                _walletBuyId, 0, PayMethod.Wallet, comboId);
            if (wmscResult == null) {
                return ChargeRequestResult.DbError;
            }
            // Any other result keeps the id, so a retry for the same combo sends the same id.
            switch (wmscResult.Value.result) {
                case ChargeRequestResult.Ok:
                case ChargeRequestResult.AlreadyDone:
                case ChargeRequestResult.NotActivated:
                    _walletBuyId = "";
                    _walletBuyComboId = "";
                    break;
            }
            return wmscResult.Value.result;
        }

        // Cancel an open request
        public static async Task<ChargeRequestResult> cancelAsync(string chargeId) {
            if (_sessionToken.Length == 0) {
                return ChargeRequestResult.Forbidden;
            }
            _epoch++;
            string token = _sessionToken;
            var wmscResult = await chargeRequestAsync(ChargeRequestMode.Cancel, ChargeRequestKind.Charge,
                token, chargeId, 0, PayMethod.None, "");
            if (wmscResult == null) {
                return ChargeRequestResult.DbError;
            }
            if (token != _sessionToken) {
                return wmscResult.Value.result;
            }
            apply(wmscResult.Value.list);
            return wmscResult.Value.result;
        }

        // Cancel all cancelable requests, best effort
        public static async Task cancelOpenAsync() {
            // Cancels run one after another over a snapshot. Results are ignored, so one failure
            // does not stop the rest.
            foreach (var item in list.Where(i => i.canCancel()).ToList()) {
                await cancelAsync(item.chargeId);
            }
        }

        // True while a request is being approved
        public static bool hasApproving {
            get { return list.Any(i => i.state == ChargeRequestState.Approving); }
        }

        // Combo list for the current session
        public static Task<(ClientComboListResult result, ComboListInfo? list)?> comboListAsync() {
            if (_sessionToken.Length == 0) {
                return Task.FromResult<(ClientComboListResult, ComboListInfo?)?>(null);
            }
            return Wmsc.comboListAsync(_sessionToken);
        }

        // Fetch the list once immediately
        public static async Task refreshAsync() {
            if (_sessionToken.Length == 0) {
                return;
            }
            int epoch = _epoch;
            var wmscResult = await chargeRequestAsync(ChargeRequestMode.List, ChargeRequestKind.Charge,
                _sessionToken, "", 0, PayMethod.None, "");
            if (wmscResult == null || epoch != _epoch) {
                return;
            }
            apply(wmscResult.Value.list);
        }

        private static void startTimer() {
            // Prevents stacking several timers when called repeatedly.
            if (_timer != null) {
                return;
            }
            _timer = new DispatcherTimer {
                Interval = TimeSpan.FromMilliseconds(_intervalMs)
            };
            _timer.Tick += (_, _) => {
                _ = tickAsync();
            };
            _timer.Start();
        }

        private static void stopTimer() {
            _timer?.Stop();
            // Cleared so that a later startTimer creates a fresh timer.
            _timer = null;
        }

        private static async Task tickAsync() {
            // Ticks come every 2 seconds whether or not the previous poll has returned. This guard
            // keeps at most one poll in flight.
            if (_isSending) {
                return;
            }
            if (_sessionToken.Length == 0) {
                stopTimer();
                return;
            }
            _isSending = true;
            try {
                // While a request is pending, the poll resends it with the stored parameters
                // instead of only listing.
                var mode = _pendingChargeId.Length > 0 ? ChargeRequestMode.Ensure : ChargeRequestMode.List;
                // Captured before the await, so any user operation or reset during the call causes
                // this response to be dropped.
                int epoch = _epoch;
                var wmscResult = await chargeRequestAsync(mode, _pendingKind, _sessionToken, _pendingChargeId,
                    _pendingAmount, _pendingMethod, _pendingComboId);
                if (wmscResult == null) {
                    return;
                }
                // If an operation happened while waiting for the response, discard it without applying it
                if (epoch != _epoch) {
                    return;
                }
                apply(wmscResult.Value.list);
            } catch (Exception ex) {
                wLogger.log(ex, "[Charge] Failed to poll charge requests.");
            } finally {
                _isSending = false;
            }
        }

        // Apply the poll result. Notifies change if the signature is different
        private static void apply(List<ChargeRequestInfo> next) {
            // Compares id, state and amount in list order, so a reordered list also counts as a
            // change.
            bool changed = signature(list) != signature(next);
            list = next;
            // Once the pending request appears in the list, it no longer needs to be sent
            if (_pendingChargeId.Length > 0 && next.Any(i => i.chargeId == _pendingChargeId)) {
                _pendingChargeId = "";
                _pendingComboId = "";
            }
            // True only for the first apply after a reset, which fills the baseline.
            bool seeded = !_isSeeded;
            _isSeeded = true;
            foreach (var info in next) {
                if (info.isOpen()) {
                    continue;
                }
                // Requests already closed in the first response are regarded as notified.
                // Canceled requests are also regarded as notified.
                if (seeded || info.state == ChargeRequestState.Canceled) {
                    _resolvedIds.Add(info.chargeId);
                } else if (_resolvedIds.Add(info.chargeId)) {
                    var captured = info;
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() => {
                        resolved?.Invoke(captured);
                    }));
                }
            }
            if (changed) {
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => {
                    listChanged?.Invoke(next);
                }));
            }
            // No polling needed once all requests are closed
            if (_pendingChargeId.Length > 0 || next.Any(i => i.isOpen())) {
                startTimer();
            } else {
                stopTimer();
            }
        }

        /// <summary>
        /// For example, one item with id "a1", state Approving and amount 500 gives
        /// "a1:Approving:500". Items are joined with '|'.
        /// </summary>
        private static string signature(List<ChargeRequestInfo> items) {
            return string.Join('|', items.Select(i => $"{i.chargeId}:{i.state}:{i.amount}"));
        }
    }
}
