using System.Windows;
using System.Windows.Input;
using Kafe;
using TelneRen.Properties;
using TelneRen.Utils;

namespace TelneRen.Windows
{
	/// <summary>
	/// 잠금화면의 잠금해제 비밀번호창(계정 로그인창 아님). 설정의 unlockKey로 비밀번호를 대조하고,
	/// 입력한 비밀번호가 맞으면 true로 닫힌다.
	/// </summary>
	public partial class UnlockWindow : Window
	{
		/// <summary>기본 비밀번호의 해시 — 설정의 unlockKey가 비었을 때만 쓰는 폴백.</summary>
		private const string _fallbackHash = "f1adb41305b928503494a21c7d54ff0ea5f410b7fddbf58f151753f1cb5f2571";

		public UnlockWindow()
		{
			InitializeComponent();
			Loaded += (_, _) => pwBox.Focus();
		}

		// 엔터 = 잠금해제, Esc = 닫기
		void onKeyDown(object? _sender, System.Windows.Input.KeyEventArgs _e)
		{
			if (_e.Key == Key.Enter) {
				onOkClick(_sender, _e);
				return;
			}
			if (_e.Key == Key.Escape)
				onCancelClick(_sender, _e);
		}

		void onOkClick(object? _sender, RoutedEventArgs _e)
		{
			// 설정의 unlockKey로 대조하고, 아직 없으면 기본 비밀번호 해시와 대조한다.
			string unlockKey = Global.settings.unlockKey;
			bool ok = !string.IsNullOrEmpty(unlockKey)
				? UnlockCredential.verify(pwBox.Password, unlockKey)
				: ClientAccountCredential.hash(pwBox.Password) == _fallbackHash;
			if (ok) {
				DialogResult = true;
				return;
			}
			messageText.Text = L.i["Unlock_BadPassword"];
			messageText.Visibility = Visibility.Visible;
			pwBox.Clear();
			pwBox.Focus();
		}

		void onCancelClick(object? _sender, RoutedEventArgs _e)
		{
			DialogResult = false;
		}

		// 커스텀 크롬(AllowsTransparency="True" + WindowStyle="None")의 헤더 타이틀 영역을 잡고 끌어 창 이동.
		void onHeaderDrag(object? _sender, MouseButtonEventArgs _e)
		{
			if (_e.LeftButton == MouseButtonState.Pressed)
				DragMove();
		}
	}
}
