/*
 * Code-behind for a lock-screen card that raises unlockRequested when the button is clicked or
 * Enter is pressed in the password box. The event carries no data, so the subscriber reads the
 * password itself. The owner fills the card through setInfo, showMessage and hideMessage.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TelneRen.Models;
using TelneRen.Utils;

namespace TelneRen.Controls;

// 잠금 화면 카드. 이용 정보와 안내를 보여 주고, 비밀번호를 입력받아 해제를 요청한다.
public partial class LockCard : UserControl
{
    public event Action? unlockRequested;

    public LockCard()
    {
        InitializeComponent();
    }

    // Enter로도 해제 동작을 실행
    private void onPasswordKeyDown(object sender, KeyEventArgs e)
    {
        // Other keys pass through untouched, and e.Handled is not set.
        if (e.Key == Key.Enter) unlockRequested?.Invoke();
    }

    private void onUnlockClick(object sender, RoutedEventArgs e)
    {
        unlockRequested?.Invoke();
    }

    // 정보 값과 보조 줄을 채운다. 보조 줄이 비면 숨긴다.
    public void setInfo(string value, Brush valueBrush, string sub = "", Brush? subBrush = null)
    {
        infoValueText.Text = value;
        infoValueText.Foreground = valueBrush;

        // An empty sub collapses the panel and returns early, leaving the old subText in place; a
        // null subBrush falls back to valueBrush.
        subPanel.Visibility = sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (sub.Length == 0) return;

        subText.Text = sub;
        subText.Foreground = subBrush ?? valueBrush;
    }

    public void showMessage(string text, Brush brush)
    {
        messageText.Text = text;
        messageText.Foreground = brush;
        messageText.Visibility = Visibility.Visible;
    }

    public void hideMessage()
    {
        // Only the visibility changes, so the old text and brush stay until the next showMessage.
        messageText.Visibility = Visibility.Collapsed;
    }
}
