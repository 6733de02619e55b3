/*
 * Shows a waiting notice for one live session's seat move. It closes when the session ends, when a
 * seat-move pending state seen earlier clears, when the server-clock deadline passes, or after a
 * successful cancel request. Loaded records the window as the static current instance, subscribes
 * to Store events and starts a one-second timer, and Closed undoes each of these. close() lets the
 * window close only once, and _isSending blocks a second cancel request while one is in flight.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Kafe;
using TelneRen.Models;
using TelneRen.Properties;
using TelneRen.Utils;
using TelneRen.Windows;
using wLibrary;

namespace TelneRen.Windows
{
	/// <summary>
	/// 자리 이동 대기 안내창. 세션이 끊기거나, 자리 이동 대기가 보였다가 풀리거나, 대기 시간이 지나면 닫힌다.
	/// 취소 버튼이나 Esc로 자리 이동 요청을 취소할 수 있다.
	/// </summary>
	public partial class SeatMoveWindow : Window
	{
		/// <summary>
		/// 떠 있는 창. null이면 없다.
		/// </summary>
		static SeatMoveWindow? _current;

		readonly SessionLiveInfo _session;
		/// <summary>
		/// A value of zero or less means there is no countdown: tick returns at once and the
		/// billing text says billing continues.
		/// </summary>
		readonly long _deadlineMs;
		readonly int _waitMinutes;
		readonly DispatcherTimer _timer;
		bool _isClosing;
		bool _isSending;
		/// <summary>
		/// Set once Store reports a SeatMove pending state. A store change before that does not
		/// close the window.
		/// </summary>
		bool _sawPending;

		/// <summary>창이 떠 있는지.</summary>
		public static bool isOpen { get; private set; }

		/// <summary>떠 있는 창을 닫는다.</summary>
		public static void closeIfOpen()
			=> _current?.close();

		public SeatMoveWindow(SessionLiveInfo session, long deadlineMs, int waitMinutes)
		{
			InitializeComponent();
			_session = session;
			_deadlineMs = deadlineMs;
			_waitMinutes = waitMinutes;

			seatText.Text = L.i.f("SeatMove_CurrentSeatFormat", InfoWindow.buildSeatLabel(session.seatNumber, session.seatName));
			if (_deadlineMs > 0)
				billingText.Text = L.i["SeatMove_NoBilling"];
			else {
				billingText.Text = L.i["SeatMove_KeepBilling"];
				countdownText.Visibility = Visibility.Collapsed;
			}

			_timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
			_timer.Tick += (_, _) => tick();
			Loaded += onLoaded;
			Closed += onClosed;
		}

		void onLoaded(object? _sender, RoutedEventArgs _e)
		{
			isOpen = true;
			_current = this;
			Store.sessionChanged += onSessionChanged;
			Store.changed += onStoreChanged;
			tick();
			_timer.Start();
		}

		void onClosed(object? _sender, EventArgs _e)
		{
			isOpen = false;
			// The reference check keeps an older window that is closing from clearing a newer
			// window that is already registered.
			if (ReferenceEquals(_current, this))
				_current = null;
			_timer.Stop();
			Store.sessionChanged -= onSessionChanged;
			Store.changed -= onStoreChanged;
		}

		// 세션이 끊기면 창을 닫는다.
		void onSessionChanged(SessionLiveInfo? session)
		{
			if (session == null)
				close();
		}

		// 자리 이동 대기가 한 번 보였다가 풀리면 창을 닫는다.
		void onStoreChanged(Store? store)
		{
			var liveSession = Store.getLiveSession();
			if (liveSession == null)
				return;
			if (liveSession.pendingReason == PendingReason.SeatMove) {
				_sawPending = true;
				return;
			}
			if (_sawPending)
				close();
		}

		void tick()
		{
			if (_deadlineMs <= 0)
				return;
			// With 90,500 ms left, 90.5 rounds up to 91, which shows the minute format with 1 and
			// 31. With 400 ms left it rounds up to 1, so the window closes only once the deadline
			// has passed.
			int remaining = (int)Math.Ceiling((_deadlineMs - ServerClock.nowMs()) / 1000.0);
			if (remaining <= 0) {
				wLogger.log($"[SeatMove] The wait expired. (sessionId={_session._id})");
				close();
				return;
			}
			countdownText.Text = remaining > 60
				? L.i.f("SeatMove_CountdownMinFormat", remaining / 60, remaining % 60)
				: L.i.f("SeatMove_CountdownSecFormat", remaining);
		}

		void onCancelClick(object? _sender, RoutedEventArgs _e)
		{
			cancelAsync();
		}

		void onPreviewKeyDown(object? _sender, System.Windows.Input.KeyEventArgs _e)
		{
			// While a request is in flight, every key is swallowed, Escape included.
			if (_isSending) {
				_e.Handled = true;
				return;
			}
			if (_e.Key == System.Windows.Input.Key.Escape) {
				_e.Handled = true;
				cancelAsync();
			}
		}

		async System.Threading.Tasks.Task cancelAsync()
		{
			if (_isSending || _isClosing)
				return;
			_isSending = true;
			cancelButton.IsEnabled = false;
			try {
				// A null token or id is sent as an empty string.
				var result = (await Wmsc.seatMoveAsync(SeatMoveMode.Cancel, _session.sessionToken ?? "", _session._id ?? "")).result;
				if (result != SeatMoveResult.Ok) {
					// After a non-Ok result or an exception, the flag and button are restored so
					// the user can retry. The window stays open and shows the message.
					_isSending = false;
					cancelButton.IsEnabled = true;
					messageText.Text = L.i[Wmsc.getSeatMoveMessageKey(result)];
					messageText.Visibility = Visibility.Visible;
					return;
				}
			} catch (Exception ex) {
				wLogger.log(ex, "[SeatMove] Failed to cancel the seat move.");
				_isSending = false;
				cancelButton.IsEnabled = true;
				messageText.Text = L.i["Net_SeatMoveFailed"];
				messageText.Visibility = Visibility.Visible;
				return;
			}
			wLogger.log($"[SeatMove] Canceled by the user. (sessionId={_session._id})");
			close();
		}

		// 창을 한 번만 닫는다.
		void close()
		{
			if (_isClosing)
				return;
			_isClosing = true;
			// Close raises Closed, which runs onClosed to stop the timer and unsubscribe.
			Close();
		}
	}
}
