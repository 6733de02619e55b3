/*
 * A login screen that stays up until this seat has a live session. It paints the seat,
 * reservation, notice and connection text from Store and repaints on Store's static events, which
 * it unsubscribes when closed. Sessions arrive through Store, not from the login call. A
 * successful login only records the id and hash, and checkSession later opens InfoWindow and
 * closes this window. Closing is cancelled unless the window chose to close itself or the app is
 * shutting down.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Kafe;
using TelneRen.Controls;
using TelneRen.Models;
using TelneRen.Utils;
using wLibrary;

namespace TelneRen.Windows
{
	/// <summary>
	/// 키오스크의 잠금 화면. 좌석·연결·공지·예약을 보이고, 계정으로 로그인한다.
	/// 이 좌석의 세션이 살아나면(로그인했거나 counter 가 열었다) 이용 화면을 열고 닫힌다.
	/// </summary>
	public partial class LoginWindow : Window
	{
		/// <summary>
		/// True while a login request runs. It blocks a second submit and the auto shutdown.
		/// </summary>
		private bool _isBusy;
		/// <summary>
		/// Set once InfoWindow has been opened, so checkSession and the auto-off timer do nothing
		/// afterwards.
		/// </summary>
		private bool _isGone;
		private bool _allowClose;
		/// <summary>
		/// Suppresses onLanguageChanged while the list is being filled in code.
		/// </summary>
		private bool _isLoadingLanguages;

		// 이 창에서 로그인한 계정의 해시 — 연결 없이 화면 잠금을 풀 때 쓴다.
		private string _loginId = "";
		/// <summary>
		/// Handed to InfoWindow only when the live session belongs to the account that logged in
		/// here.
		/// </summary>
		private string _pwHash = "";

		/// <param name="isBack">이용을 마치고 돌아왔다.</param>
		public LoginWindow(bool isBack)
		{
			InitializeComponent();
			if (isBack) {
				wLogger.log("[Login] Back on the login screen after a session.");
				startAutoOff();
			}

			versionText.Text = Global.versionText;
			fillLanguages();
			paint();
			applyWallpaper(Wallpaper.image);

			Wallpaper.changed += onWallpaperChanged;
			Store.changed += onStoreChanged;
			Store.sessionChanged += onSessionChanged;
			Store.noticeChanged += onNoticeChanged;
			Store.connectionChanged += onConnectionChanged;

			// checkSession returns early until IsLoaded is true, so a session that was already
			// live at construction is picked up here.
			Loaded += (_, _) => {
				ScreenCover.show(this);
				KeyLock.enterLoginLock(this);
				idBox.Focus();
				checkSession();
			};
			Activated += (_, _) => KeyLock.enterLoginLock(this);
			Closing += (_, e) => {
				if (!_allowClose && !Global.isShuttingDown)
					e.Cancel = true;
			};
			// The Store and Wallpaper events are static. Without these removals the closed window
			// would keep receiving them.
			Closed += (_, _) => {
				Wallpaper.changed -= onWallpaperChanged;
				Store.changed -= onStoreChanged;
				Store.sessionChanged -= onSessionChanged;
				Store.noticeChanged -= onNoticeChanged;
				Store.connectionChanged -= onConnectionChanged;
				ScreenCover.close();
			};
		}

		// 이용을 마치고 돌아왔으면 매장이 정한 분(clientAutoOffMinutes) 뒤에 PC 를 끈다.
		private void startAutoOff()
		{
			int minutes = Store.current?.clientAutoOffMinutes ?? 0;
			// No store, or a value of 0 or less, means no auto shutdown.
			if (minutes <= 0)
				return;
			var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(minutes) };
			timer.Tick += (_, _) => {
				// One-shot: the timer stops on its first tick whether or not it shuts the PC down.
				timer.Stop();
				// 일시 정지된 세션이 손님을 기다리는 동안은 끄지 않는다.
				if (_isGone || _isBusy || Store.getLiveSession() != null)
					return;
				wLogger.log($"[Login] No one used the seat for {minutes} minutes after the session. Shutting down.");
				// false selects shutdown rather than restart, as in powerFromCounterAsync.
				_ = SeatPower.runAsync(this, false);
			};
			timer.Start();
			Closed += (_, _) => timer.Stop();
		}

		/// <summary>매장 설정: 0 = 화면 채우기(자르기), 1 = 화면에 맞추기(여백).</summary>
		public static Stretch toStretch()
			=> Store.current?.wallpaperFit == 1 ? Stretch.Uniform : Stretch.UniformToFill;

		/// <summary>counter 가 보낸 전원 명령을 이 화면 위에서 처리한다.</summary>
		public Task powerFromCounterAsync(bool restart)
			=> SeatPower.runAsync(this, restart);

		private void paint()
		{
			titleText.Text = L.i["Login_Title"];
			idLabel.Text = L.i["Login_Id"];
			pwLabel.Text = L.i["Login_Password"];
			loginButton.Content = L.i["Login_Submit"];
			signupButton.Content = L.i["Login_Signup"];
			connectionText.Text = L.i[Store.isConnected ? "Login_Connected" : "Login_Disconnected"];
			paintStore();
			paintNotice();
		}

		// 좌석 이름과 예약
		private void paintStore()
		{
			Client? me = Store.current?.clientMe;
			seatText.Text = me == null ? "" : InfoWindow.buildSeatLabel(me.seatNumber, me.seatName);
			// A member reservation takes precedence over a team reservation. With neither, the
			// line is hidden.
			string reserve = me == null ? ""
				: me.isMemberReserved() ? L.i.f("Login_ReservedMemberFormat", me.reserveLoginId, ServerClock.toStoreTime(me.reserveUntilMs))
				: me.isTeamReserved() ? L.i.f("Login_ReservedTeamFormat", me.teamName, me.teamArrived, me.teamTotal)
				: "";
			reserveText.Text = reserve;
			reserveText.Visibility = reserve.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		private void paintNotice()
		{
			// The text is set even when hidden, so it is ready when showNotice turns on.
			bool show = Store.current?.showNotice == true && Store.noticeText.Length > 0;
			noticeText.Text = Store.noticeText;
			noticeText.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
		}

		private void fillLanguages()
		{
			var langs = L.getList();
			if (langs.Count == 0) {
				languageBox.Visibility = Visibility.Collapsed;
				return;
			}
			_isLoadingLanguages = true;
			languageBox.ItemsSource = langs;
			languageBox.SelectedValue = L.i.code;
			_isLoadingLanguages = false;
		}

		void onLanguageChanged(object? _sender, SelectionChangedEventArgs _e)
		{
			if (_isLoadingLanguages || languageBox.SelectedValue is not string code)
				return;
			L.i.load(code);
			paint();
		}

		private void onStoreChanged(Store store)
		{
			paintStore();
			paintNotice();
			// The language changed elsewhere while the box still shows the old one, so the box is
			// refilled and all text is repainted.
			if (languageBox.SelectedValue as string != L.i.code) {
				fillLanguages();	// 매장의 기본 언어가 왔다
				paint();
			}
			checkSession();
		}

		private void onSessionChanged(SessionLiveInfo? session) => checkSession();

		private void onNoticeChanged(string text) => paintNotice();

		private void onConnectionChanged(bool isConnected)
			=> connectionText.Text = L.i[isConnected ? "Login_Connected" : "Login_Disconnected"];

		/// <summary>
		/// Applied through the dispatcher, so the image is changed on this window's thread.
		/// </summary>
		private void onWallpaperChanged(BitmapImage? next)
			=> Dispatcher.BeginInvoke((Action)(() => applyWallpaper(next)));

		private void applyWallpaper(BitmapImage? next)
		{
			wallpaperImage.Source = next;
			wallpaperImage.Stretch = toStretch();
		}

		// 이 좌석에 살아 있는 세션이 있으면 이용 화면으로 간다. 일시 정지된 세션은 다시 로그인할 때까지 기다린다.
		private void checkSession()
		{
			SessionLiveInfo? session = Store.getLiveSession();
			// Any of these conditions makes the call a no-op. It runs again on the next Store or
			// session event.
			if (_isGone || !IsLoaded || session == null || SessionCalc.isPaused(session))
				return;

			// Set before opening InfoWindow, so a re-entrant event cannot open a second one.
			_isGone = true;
			var account = ClientAccount.fromLive(session);
			if (account.loginId == _loginId)
				account.pwHash = _pwHash;
			wLogger.log($"[Login] Opening the use screen. (sessionId={session._id}, loginId={session.loginId})");
			new InfoWindow(account).Show();
			// Must be set before Close, or the Closing handler cancels the close.
			_allowClose = true;
			Close();
		}

		// 입력 즉시 소문자로 바꾼다(커서 위치는 유지).
		void onIdChanged(object? _sender, TextChangedEventArgs _e)
		{
			string lowered = idBox.Text.ToLowerInvariant();
			if (idBox.Text == lowered)
				return;
			// Setting Text moves the caret, so it is saved and restored. The TextChanged this
			// raises finds the text already lowered and returns.
			int caret = idBox.CaretIndex;
			idBox.Text = lowered;
			idBox.CaretIndex = caret;
		}

		void onInputKeyDown(object? _sender, KeyEventArgs _e)
		{
			if (_e.Key == Key.Enter)
				onLoginClick(_sender, _e);
		}

		async void onLoginClick(object? _sender, RoutedEventArgs _e)
		{
			if (_isBusy)
				return;
			// The id is trimmed, but the password is used exactly as typed.
			string loginId = idBox.Text.Trim();
			string password = pwBox.Password;
			if (loginId.Length == 0 || password.Length == 0) {
				showMessage(L.i["Login_ErrorEmpty"]);
				return;
			}
			await loginAsync(loginId, password);
		}

		private async Task loginAsync(string loginId, string password)
		{
			// Both hash forms are sent, but only the current hash is kept after success.
			string hash = ClientAccountCredential.hash(password);
			_isBusy = true;
			var result = await Busy.runAsync(this, L.i["Login_Busy"],
				() => Wmsc.loginAsync(loginId, hash, ClientAccountCredential.legacyHash(password)));
			_isBusy = false;
			// The password box is cleared whatever the result.
			pwBox.Clear();

			switch (result) {
				case null:
					showMessage(L.i["Signup_NotConnected"]);
					break;
				case ClientLoginResult.Ok:
					// 세션은 다음 좌석 상태로 온다.
					_loginId = loginId;
					_pwHash = hash;
					// Only hides the old error. A later Store or session event then reaches
					// checkSession, which leaves this screen.
					messageText.Visibility = Visibility.Collapsed;
					wLogger.log("[Login] Logged in. (loginId=" + loginId + ")");
					break;
				case ClientLoginResult.NotFoundOrBadPassword:
					showMessage(L.i["Login_ErrorBadCredentials"]);
					break;
				case ClientLoginResult.PasswordNotSet:
					// 비밀번호를 먼저 정하고, 정한 비밀번호로 로그인한다.
					var window = new PasswordSetWindow(loginId) { Owner = this };
					window.ShowDialog();
					if (window.isDone)
						await loginAsync(loginId, window.pwBox.Password);
					break;
				default:
					// The key is "Login_Result" plus the enum name, for example
					// "Login_ResultThrottled".
					showMessage(L.i["Login_Result" + result]);
					break;
			}
		}

		void onSignupClick(object? _sender, RoutedEventArgs _e)
		{
			new SignupWindow { Owner = this }.ShowDialog();
		}

		private void showMessage(string text)
		{
			messageText.Text = text;
			messageText.Visibility = Visibility.Visible;
		}
	}
}
