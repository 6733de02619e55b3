/*
 * Collects a new client account's login ID, password, name, phone and email, checks them locally
 * and sends them to the server through Wmsc. An optional ID check asks the server whether the
 * trimmed ID is free and shows the answer on its own line under the ID box, while signup uses a
 * general message line. Signup checks its inputs in a fixed order, asks for confirmation, hashes
 * the password and submits it. On success it shows a completion notice and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Kafe;
using TelneRen.Controls;
using TelneRen.Properties;

namespace TelneRen.Windows
{
	/// <summary>
	/// 클라이언트 본인 가입창. 아이디·비밀번호·이름·연락처·이메일을 받아 검증한 뒤 서버에 보낸다.
	/// </summary>
	public partial class SignupWindow : Window
	{
		// #E53935 — 에러용 브러시
		private static readonly Brush _errorBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));

		// #43A047 — "사용할 수 있는 아이디입니다"용 성공 브러시
		private static readonly Brush _infoBrush = new SolidColorBrush(Color.FromRgb(0x43, 0xA0, 0x47));

		public SignupWindow()
		{
			InitializeComponent();
		}

		// 입력 즉시 소문자로 바꾼다(커서 위치는 유지).
		void onIdChanged(object? _sender, TextChangedEventArgs _e)
		{
			string lowered = idBox.Text.ToLowerInvariant();
			// Setting Text below raises this handler again; by then the text is already lowercase,
			// so this return stops the loop.
			if (idBox.Text == lowered)
				return;
			// Assigning Text moves the caret, so its position is saved first and restored
			// afterwards.
			int caret = idBox.CaretIndex;
			idBox.Text = lowered;
			idBox.CaretIndex = caret;
		}

		void onPreviewKeyDown(object? _sender, KeyEventArgs _e)
		{
			if (_e.Key == Key.Escape)
				Close();
		}

		void onCancelClick(object? _sender, RoutedEventArgs _e)
		{
			Close();
		}

		async void onCheckIdClick(object? _sender, RoutedEventArgs _e)
		{
			string loginId = idBox.Text.Trim();
			// The ID is trimmed before the 4–20 length check, so "  abcd " passes as "abcd", while
			// "abc" is rejected without any server call.
			if (loginId.Length < 4 || loginId.Length > 20) {
				showIdMessage(L.i["Signup_IdLength"], isError: true);
				return;
			}
			var result = await Busy.runAsync(
				owner: this,
				message: L.i["Signup_BusyCheckId"],
				task: () => Wmsc.checkIdAsync(loginId)
			);
			// A null result is reported as no connection; any value other than Ok or Duplicate
			// gets the generic failure message.
			if (result == null) {
				showIdMessage(L.i["Signup_NotConnected"], isError: true);
				return;
			}
			switch (result) {
				case ClientAccountResult.Ok:
					showIdMessage(L.i["Signup_IdAvailable"], isError: false);
					break;
				case ClientAccountResult.Duplicate:
					showIdMessage(L.i["Signup_IdTaken"], isError: true);
					break;
				default:
					showIdMessage(L.i["Signup_IdCheckFailed"], isError: true);
					break;
			}
		}

		async void onSignupClick(object? _sender, RoutedEventArgs _e)
		{
			var loginId = idBox.Text.Trim();
			var password = pwBox.Password;
			var name = nameBox.Text.Trim();
			var phone = phoneBox.Text.Trim();
			var email = emailBox.Text.Trim();

			if (loginId.Length < 4 || loginId.Length > 20) {
				showMessage(L.i["Signup_IdLength"], isError: true);
				return;
			}
			// Checks run in this order: ID length, password rule, confirmation match, non-empty
			// name. Only the first failure is shown. Phone and email are sent trimmed, with no
			// local check, and may be empty.
			if (!ClientAccountCredential.isValidPassword(password)) {
				showMessage(L.i["Signup_PasswordInvalid"], isError: true);
				return;
			}
			if (password != pwConfirmBox.Password) {
				showMessage(L.i["Signup_PasswordMismatch"], isError: true);
				return;
			}
			if (name.Length == 0) {
				showMessage(L.i["Signup_NameRequired"], isError: true);
				return;
			}

			// Declining the confirmation returns with no message and nothing sent.
			if (!Alert.confirm(this, L.i["Signup_Confirm"], L.i["Signup_Title"]))
				return;

			// Only this hash of the password is passed to signupAsync.
			var hash = ClientAccountCredential.hash(password);
			var (result, unified) = await Busy.runAsync(
				owner: this,
				message: L.i["Signup_BusySubmitting"],
				task: () => Wmsc.signupAsync(loginId, hash, name, phone, email)
			);
			if (result == null) {
				showMessage(L.i["Signup_NotConnected"], isError: true);
				return;
			}
			switch (result) {
				case ClientAccountResult.Ok:
					// The second tuple value chooses the completion text that mentions a unified
					// account.
					Alert.info(this, unified ? L.i["Signup_DoneWithUnified"] : L.i["Signup_Done"], L.i["Signup_DoneTitle"]);
					Close();
					break;
				case ClientAccountResult.Duplicate:
					showMessage(L.i["Signup_IdTaken"], isError: true);
					break;
				case ClientAccountResult.InvalidInput:
					showMessage(L.i["Signup_InvalidInput"], isError: true);
					break;
				default:
					showMessage(L.i["Signup_Failed"], isError: true);
					break;
			}
		}

		/// <summary>에러는 #E53935, 그 외는 #43A047로 메시지를 띄운다.</summary>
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
	}
}
