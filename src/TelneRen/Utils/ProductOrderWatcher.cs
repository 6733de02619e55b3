/*
 * Keeps this session's copy of the seat's product orders and wallet balances, taken from
 * Wmsc.productOrderAsync replies. begin and onLive trigger refreshAsync, which onLive skips while
 * productOrderStamp matches the last applied stamp, and orderAsync and cancelAsync send requests
 * directly. Every reply for the current session goes through apply, which replaces the list,
 * finishes the pending order once its id appears, and raises the events on the WPF dispatcher. At
 * most one order is pending; refreshAsync resends it in Ensure mode with the same objectId until
 * the server lists it, and _epoch makes refresh replies that overlapped an order, cancel or reset
 * be dropped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Kafe;
using wLibrary;

namespace TelneRen.Utils
{
    // 주문서비스 — 좌석의 에프앤비 주문을 보낸다.
    // 클라이언트(이 기기)가 만든 objectId 로 주문한다.

    public static class ProductOrderWatcher
    {
        // 마지막 결과. 바뀔 때만 UI 에 알린다.
        public static List<Wmsc.ProductOrderInfo> list { get; private set; } = new List<Wmsc.ProductOrderInfo>();

        public static long walletMain { get; private set; }
        public static long walletBonus { get; private set; }

        // 주문의 상태가 바뀌었다.
        public static event System.Action<Wmsc.ProductOrderInfo> stateChanged;

        // 주문 내역이 새로 갱신됐다.
        public static event System.Action<List<Wmsc.ProductOrderInfo>> listChanged;

        // 동시에 한 건만 진행한다.
        static string _sessionToken = "";
        static string _pendingOrderId = ""; // 보낸 주문의 objectId
        static List<Wmsc.OrderLineRequest> _pendingLines = new List<Wmsc.OrderLineRequest>();
        static PayMethod _pendingMethod = PayMethod.Cash;
        static readonly Dictionary<string, ProductOrderState> _seenStates =
            new Dictionary<string, ProductOrderState>();
        /// <summary>
        /// False from reset until the first apply, which therefore raises no stateChanged for
        /// orders already on the server.
        /// </summary>
        static bool _isSeeded;
        static bool _isSending;

        // 좌석의 주문 상태(productOrderStamp)를 받아왔다. 서버가 바꾼 때만 새로 받는다.
        static long _appliedStamp = -1;
        /// <summary>
        /// Stamp seen by onLive; only a refresh whose reply is applied copies it into
        /// _appliedStamp.
        /// </summary>
        static long _sendingStamp = -1;

        // 주문·취소·세션 세대. 보내는 중 바뀌면 보내기 직전 내역이라 반영하지 않는다.
        static int _epoch;

        /// <summary>
        /// A different token clears all state from the old session first; the same token only
        /// refreshes.
        /// </summary>
        public static void begin(string sessionToken)
        {
            if (_sessionToken != sessionToken)
            {
                reset();
            }

            _sessionToken = sessionToken;
            _ = refreshAsync();
        }

        public static void reset()
        {
            _sessionToken = "";
            _pendingOrderId = "";
            _pendingLines = new List<Wmsc.OrderLineRequest>();
            _pendingMethod = PayMethod.Cash;
            _seenStates.Clear();
            _isSeeded = false;
            _appliedStamp = -1;
            _sendingStamp = -1;
            _epoch++;
            walletMain = 0;
            walletBonus = 0;
            list = new List<Wmsc.ProductOrderInfo>();
        }

        // 좌석 상태로 내역을 맞춘다.
        public static void onLive(SessionLiveInfo session)
        {
            if (_sessionToken.Length == 0 || session == null)
            {
                return;
            }

            // 보낼 주문이 남았으면 그 보내기를 이어간다.
            if (_pendingOrderId.Length > 0)
            {
                // The stamp check is skipped here, so a resend runs on every live update until the
                // order is listed.
                _ = refreshAsync();
                return;
            }

            if (session.productOrderStamp == _appliedStamp)
            {
                return; // 바뀐 게 없다
            }

            // If this refresh is skipped because one is already running, or its reply is dropped,
            // _appliedStamp keeps its old value and the next onLive with this stamp tries again.
            _sendingStamp = session.productOrderStamp;
            _ = refreshAsync();
        }

        // 주문한다 — 계산할 때 손님이 든 수단으로.
        public static async Task<ProductOrderResult> orderAsync(IEnumerable<Wmsc.OrderLineRequest> lines, PayMethod method)
        {
            if (_sessionToken.Length == 0)
            {
                return ProductOrderResult.Forbidden;
            }

            if (_pendingOrderId.Length > 0)
            {
                return ProductOrderResult.Throttled; // 지난 주문을 아직 보내는 중
            }

            var sentLines = lines.ToList();
            if (sentLines.Count == 0)
            {
                return ProductOrderResult.EmptyOrder;
            }

            // Any refresh already waiting for a reply now drops it, because that list was read
            // before this order.
            _epoch++;
            // The id is made here, so a resend after a lost reply carries the same id.
            _pendingOrderId = ObjectIdText.create();
            _pendingLines = sentLines;
            _pendingMethod = method;

            string token = _sessionToken;
            var res = await Wmsc.productOrderAsync(ProductOrderMode.Ensure,
                token, _pendingOrderId, method, sentLines);
            // The pending fields stay set: later onLive calls resend them through refreshAsync,
            // and orderAsync returns Throttled until the order is listed or rejected.
            if (res == null)
            {
                return ProductOrderResult.DbError; // 전송 실패 — 남아 있는 값으로 다시 보낸다
            }
            if (token != _sessionToken)
            {
                return res.Value.result; // 보내는 중 세션이 바뀌었다 — 지난 세션의 내역은 반영하지 않는다
            }

            apply(res.Value.list, res.Value.walletMain, res.Value.walletBonus);
            // A non-Ok answer drops the order so it is not resent; on Ok it stays pending until
            // apply finds its id in the list.
            if (res.Value.result != ProductOrderResult.Ok)
            {
                _pendingOrderId = "";
                _pendingLines = new List<Wmsc.OrderLineRequest>();
            }

            return res.Value.result;
        }

        // 손님이 고른 항목을 뺀다.
        public static async Task<ProductOrderResult> cancelAsync(string orderId)
        {
            if (_sessionToken.Length == 0)
            {
                return ProductOrderResult.Forbidden;
            }

            if (orderId.Length == 0)
            {
                return ProductOrderResult.InvalidRequest;
            }

            // Cancels are not kept pending, so a cancel that gets no reply is not retried here.
            _epoch++;

            string token = _sessionToken;
            var res = await Wmsc.productOrderAsync(ProductOrderMode.Cancel,
                token, orderId, PayMethod.None, System.Array.Empty<Wmsc.OrderLineRequest>());
            if (res == null)
            {
                return ProductOrderResult.DbError;
            }
            if (token != _sessionToken)
            {
                return res.Value.result;
            }

            apply(res.Value.list, res.Value.walletMain, res.Value.walletBonus);
            return res.Value.result;
        }

        public static async Task refreshAsync()
        {
            if (_sessionToken.Length == 0)
            {
                return;
            }

            // 이미 보내는 중이면 건너뛴다.
            if (_isSending)
            {
                return;
            }

            // Guards refreshAsync only; orderAsync and cancelAsync can run alongside it, which
            // _epoch covers.
            _isSending = true;
            try
            {
                // 보낼 주문이 남았으면 같은 objectId 로 다시 보낸다.
                ProductOrderMode mode = _pendingOrderId.Length > 0
                    ? ProductOrderMode.Ensure
                    : ProductOrderMode.List;
                // Read before the await so the check below can tell whether an order, cancel or
                // reset happened meanwhile.
                int epoch = _epoch;
                var res = await Wmsc.productOrderAsync(mode,
                    _sessionToken, _pendingOrderId, _pendingMethod, _pendingLines);
                if (res == null)
                {
                    return; // 전송 실패
                }
                if (epoch != _epoch)
                {
                    return; // 보내는 중 주문·취소·세션 변경으로 내역이 바뀌었다 — 서버 상태를 반영하지 않는다
                }

                // 보낼 때 본 상태를 처리했다.
                if (_sendingStamp >= 0)
                {
                    _appliedStamp = _sendingStamp;
                }

                apply(res.Value.list, res.Value.walletMain, res.Value.walletBonus);
            }
            catch (System.Exception e)
            {
                // The error is logged and the list, stamps and pending order stay as they were.
                wLogger.log(e, "[Order] Failed to refresh product orders.");
            }
            finally
            {
                _isSending = false;
            }
        }

        static void apply(List<Wmsc.ProductOrderInfo> next, long main, long bonus)
        {
            // Computed before the fields are overwritten; signature sees only id, state, amount
            // and line count, so other field changes raise no listChanged.
            bool isSame = signature(list) == signature(next) && walletMain == main && walletBonus == bonus;
            list = next;
            walletMain = main;
            walletBonus = bonus;

            // 서버에 기록된 주문이면 보내기를 마쳤다.
            if (_pendingOrderId.Length > 0 &&
                next.Any(i => i.orderId == _pendingOrderId))
            {
                _pendingOrderId = "";
                _pendingLines = new List<Wmsc.OrderLineRequest>();
            }

            // 상태가 바뀐 주문을 알린다 — 준비중·취소만. 처음 받은 내역은 알리지 않는다.
            bool mustSilence = !_isSeeded;
            _isSeeded = true;
            var nextStates = new Dictionary<string, ProductOrderState>(next.Count);
            foreach (var info in next)
            {
                nextStates[info.orderId] = info.state;
                // An order missing from _seenStates counts as changed, so a new order already
                // Preparing is reported, and an order moving from Preparing to Canceled is
                // reported unless the customer canceled it.
                if (!_seenStates.TryGetValue(info.orderId, out var oldState) || oldState != info.state)
                {
                    if (!mustSilence && isNotifiable(info))
                    {
                        var snapshot = info;
                        // Application.Current is null when there is no WPF application, and then
                        // nothing is raised.
                        Application.Current?.Dispatcher.BeginInvoke(
                            new System.Action(() => stateChanged?.Invoke(snapshot)));
                    }
                }
            }

            // Rebuilt from this list only; an order that drops out and later returns is treated as
            // new.
            _seenStates.Clear();
            foreach (var (k, v) in nextStates)
            {
                _seenStates[k] = v;
            }

            // listChanged is raised with the new list even on the first apply after reset, when
            // stateChanged stays silent.
            if (!isSame)
            {
                Application.Current?.Dispatcher.BeginInvoke(
                    new System.Action(() => listChanged?.Invoke(next)));
            }
        }

        // 알릴 상태.
        // 손님이 스스로 취소한 주문은 알리지 않는다.
        static bool isNotifiable(Wmsc.ProductOrderInfo info)
        {
            switch (info.state)
            {
                case ProductOrderState.Preparing:
                    return true;
                case ProductOrderState.Canceled:
                    return info.canceledBy != ProductOrderCanceledBy.Customer;
                default:
                    return false;
            }
        }

        // UI 를 건드리지 않는 비교용 — 상태·금액·줄 수가 바뀌면 잡힌다.
        static string signature(List<Wmsc.ProductOrderInfo> items)
        {
            // The order of items matters: the same orders in another order give a different
            // signature, counted as a change.
            return string.Join('|', items.Select(i => i.orderId + ':' + i.state + ':' + i.totalAmount + ':' + i.lines.Count));
        }
    }
}
