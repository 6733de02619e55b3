/*
 * Shows one toast at a time. show reuses the open instance, restarts its timer and places it 8
 * pixels from the bottom-right corner of the work area. A close by timer, click or hide clears
 * _current, so the next show builds a new window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelneRen.Controls;

/// <summary>
/// 화면 오른쪽 아래의 작은 알림. 한 번에 하나만 보이고 잠시 뒤 사라진다.
/// </summary>
public partial class Toast : Window
{
    private static Toast? _current;
    private readonly DispatcherTimer _timer = new();

    private Toast()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Close();
        Closed += (_, _) =>
        {
            _timer.Stop();
            // Only the current instance clears the slot, so the close of an old toast never drops
            // a newer one.
            if (ReferenceEquals(_current, this)) _current = null;
        };
    }

    // important: 경고와 결과. 더 오래 보이고 테두리를 칠한다.
    public static void show(string text, bool important, string? title)
    {
        var toast = _current ??= new Toast();
        toast.titleText.Text = title ?? "";
        toast.titleText.Visibility = string.IsNullOrEmpty(title) ? Visibility.Collapsed : Visibility.Visible;
        toast.messageText.Text = text;
        toast.card.BorderBrush = important ? new SolidColorBrush(Color.FromRgb(224, 82, 82)) : Brushes.Transparent;
        toast._timer.Interval = TimeSpan.FromSeconds(important ? 8 : 5);
        // Stop then Start restarts the countdown, so a new message gets its full 5 or 8 seconds.
        toast._timer.Stop();
        toast._timer.Start();
        toast.Show();
        // Forces a layout pass so ActualWidth and ActualHeight hold the new text's size before the
        // toast is positioned.
        toast.UpdateLayout();
        var area = SystemParameters.WorkArea;
        toast.Left = area.Right - toast.ActualWidth - 8;
        toast.Top = area.Bottom - toast.ActualHeight - 8;
    }

    public static void hide()
    {
        _current?.Close();
    }

    private void onClick(object sender, MouseButtonEventArgs e)
    {
        Close();
    }
}
