/*
 * Lets the signed-in client account create a new unified account and link to it, or link to an
 * existing one by its ID and password; a mode tab switches between the two. updateMode shows the
 * controls for the current mode and clears old messages. Submit validates the input for that mode,
 * hashes the password and sends it with the account's session token through Wmsc. On success the
 * linked ID is stored in linkedUnifiedId before the window closes, so the opener can read it
 * afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Kafe;
using TelneRen.Controls;
using TelneRen.Models;
using TelneRen.Properties;

// 통합계정 연결/생성 창 — 만들기(새로 생성 + 현재 사용자로 연결)와 연결하기(기존 아이디, 암호 검증)
// 두 모드를 한 창에서 제공한다.
namespace TelneRen.Windows
{
	/// <summary>
	/// 현재 로그인된 클라이언트 사용자를 통합계정 아이디에 연결하는 창. 아이디는 4~20자.
	/// </summary>
	public partial class UnifiedWindow : Window
	{
		// #E53935/#43A047 — SignupWindow와 같은 에러/성공 색
		private static readonly Brush _errorBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));
		private static readonly Brush _infoBrush = new SolidColorBrush(Color.FromRgb(0x43, 0xA0, 0x47));

		/// <summary>
		/// Supplies the session token that identifies the current account in the link request.
		/// </summary>
		private readonly ClientAccount _account;

		/// <summary>연결된 통합계정 아이디. 연결/생성에 성공했을 때만 값이 있고, 그 전엔 빈 문자열이다.</summary>
		public string linkedUnifiedId { get; private set; } = "";

		public UnifiedWindow(ClientAccount account)
		{
			InitializeComponent();
			_account = account;
			// Called here because onModeChanged skips the mode toggles that happen during
			// InitializeComponent, so the first layout is set only at this point.
			updateMode();
		}

		/// <summary>true = 만들기, false = 연결하기.</summary>
		private bool isCreateMode => createModeTab.IsChecked ?? false;

		void onModeChanged(object? _sender, RoutedEventArgs _e)
		{
			if (modeHintText == null)
				return;	// InitializeComponent 안에서 초기 토글이 일어나는 순간
			updateMode();
		}

		// 모드별 화면 구성 — 암호 확인·아이디 확인은 만들기에만, 버튼 글자를 모드에 맞춘다.
		private void updateMode()
		{
			// isCreateMode treats an unset IsChecked as false, so an indeterminate tab shows link
			// mode.
			if (isCreateMode) {
				modeHintText.Text = L.i["Unified_HintCreate"];
				pwHintText.Text = L.i["Signup_PasswordRule"];
				pwConfirmPanel.Visibility = Visibility.Visible;
				checkIdButton.Visibility = Visibility.Visible;
				submitButton.Content = L.i["Unified_SubmitCreate"];
			} else {
				modeHintText.Text = L.i["Unified_HintLink"];
				pwHintText.Text = L.i["Unified_HintLinkPassword"];
				pwConfirmPanel.Visibility = Visibility.Collapsed;
				checkIdButton.Visibility = Visibility.Collapsed;
				submitButton.Content = L.i["Info_UnifiedLink"];
			}
			// Hides both message lines so text from the previous mode doesn't stay on screen.
			clearMessages();
		}

		// 입력 즉시 소문자로 바꾼다(커서 위치는 유지).
		void onIdChanged(object? _sender, TextChangedEventArgs _e)
		{
			string lowered = idBox.Text.ToLowerInvariant();
			if (idBox.Text == lowered)
				return;
			int caret = idBox.CaretIndex;
			idBox.Text = lowered;
			idBox.CaretIndex = caret;
		}

		void onPreviewKeyDown(object? _sender, KeyEventArgs _e)
		{
			if (_e.Key == Key.Escape)
				Close();
		}

		// 엔터는 어느 입력칸에서든 수행(만들기/연결하기).
		void onInputKeyDown(object? _sender, KeyEventArgs _e)
		{
			// The KeyEventArgs is passed on as the RoutedEventArgs that onSubmitClick takes, so
			// Enter goes through the same checks as the button.
			if (_e.Key == Key.Enter)
				onSubmitClick(_sender, _e);
		}

		void onCancelClick(object? _sender, RoutedEventArgs _e)
		{
			Close();
		}

		async void onCheckIdClick(object? _sender, RoutedEventArgs _e)
		{
			string loginId = idBox.Text.Trim();
			if (!isValidLoginId(loginId)) {
				showIdMessage(L.i["Signup_IdLength"], isError: true);
				return;
			}
			var result = await Busy.runAsync(
				owner: this,
				message: L.i["Signup_BusyCheckId"],
				task: () => Wmsc.unifiedAccountCheckIdAsync(loginId)
			);
			switch (result) {
				case ClientAccountResult.Ok:
					showIdMessage(L.i["Signup_IdAvailable"], isError: false);
					break;
				case ClientAccountResult.Duplicate:
					showIdMessage(L.i["Signup_IdTaken"], isError: true);
					break;
				// A CentralUnreachable result gets its own message, separate from the generic
				// check failure.
				case ClientAccountResult.CentralUnreachable:
					showIdMessage(L.i["Unified_CheckUnavailable"], isError: true);
					break;
				default:
					showIdMessage(L.i["Signup_IdCheckFailed"], isError: true);
					break;
			}
		}

		// 만들기는 새 통합계정 생성 + 현재 계정 연결, 연결하기는 기존 계정 암호 검증 후 연결.
		async void onSubmitClick(object? _sender, RoutedEventArgs _e)
		{
			string loginId = idBox.Text.Trim();
			string password = pwBox.Password;

			if (!isValidLoginId(loginId)) {
				showMessage(L.i["Signup_IdLength"], isError: true);
				return;
			}
			// Create mode needs a password that meets the signup rule and a matching confirmation.
			// Link mode only needs a non-empty password, since the confirmation box is hidden
			// there.
			if (isCreateMode) {
				if (!ClientAccountCredential.isValidPassword(password)) {
					showMessage(L.i["Signup_PasswordInvalid"], isError: true);
					return;
				}
				if (password != pwConfirmBox.Password) {
					showMessage(L.i["Signup_PasswordMismatch"], isError: true);
					return;
				}
			} else if (password.Length == 0) {
				showMessage(L.i["Unified_PasswordRequired"], isError: true);
				return;
			}

			// Create and Link send the same inputs; only this mode value tells the server which
			// one to do.
			var mode = isCreateMode ? ClientUnifiedAccountLinkMode.Create : ClientUnifiedAccountLinkMode.Link;
			// Only the password hash leaves this window, together with the session token and the
			// trimmed ID.
			var hash = ClientAccountCredential.hash(password);
			var (result, unifiedId) = await Busy.runAsync(
				owner: this,
				message: L.i[isCreateMode ? "Unified_BusyCreate" : "Unified_BusyLink"],
				task: () => Wmsc.unifiedAccountLinkAsync(mode, _account.sessionToken, loginId, hash)
			);
			// A null result is reported as no connection before the result cases are matched.
			if (result == null) {
				showMessage(L.i["Signup_NotConnected"], isError: true);
				return;
			}
			switch (result) {
				case ClientAccountResult.Ok:
					// Set before Close so the value is there once the window has closed; no other
					// case changes it.
					linkedUnifiedId = unifiedId;
					Alert.info(this, L.i[isCreateMode ? "Unified_DoneCreate" : "Unified_DoneLink"], L.i["Unified_Title"]);
					Close();
					break;
				case ClientAccountResult.Duplicate:
					showMessage(L.i["Signup_IdTaken"], isError: true);
					break;
				case ClientAccountResult.NotFoundOrBadPassword:
					showMessage(L.i["Login_ErrorBadCredentials"], isError: true);
					break;
				case ClientAccountResult.AlreadyLinked:
					showMessage(L.i["Unified_AlreadyLinked"], isError: true);
					break;
				case ClientAccountResult.CentralUnreachable:
					showMessage(L.i["Unified_Unavailable"], isError: true);
					break;
				case ClientAccountResult.InvalidInput:
					showMessage(L.i["Signup_InvalidInput"], isError: true);
					break;
				default:
					showMessage(L.i["Unified_Failed"], isError: true);
					break;
			}
		}

		/// <summary>
		/// Same 4–20 range as signup, counted after trimming: "abc" fails, while "abcd" and a
		/// 20-character ID pass.
		/// </summary>
		private static bool isValidLoginId(string loginId)
			=> loginId.Length >= 4 && loginId.Length <= 20;

		private void showMessage(string text, bool isError)
		{
			messageText.Text = text;
			messageText.Foreground = isError ? _errorBrush : _infoBrush;
			messageText.Visibility = Visibility.Visible;
		}

		// 아이디 확인 결과는 아이디 아래 전용 줄에 띄운다.
		private void showIdMessage(string text, bool isError)
		{
			idMessageText.Text = text;
			idMessageText.Foreground = isError ? _errorBrush : _infoBrush;
			idMessageText.Visibility = Visibility.Visible;
		}

		private void clearMessages()
		{
			// Only visibility changes; the old text stays until the next show call replaces it.
			messageText.Visibility = Visibility.Collapsed;
			idMessageText.Visibility = Visibility.Collapsed;
		}
	}
}
