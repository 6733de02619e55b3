/*
 * Shows a modal message window with a title and a message, offering either one acknowledge button
 * or a yes/no pair. confirm and info build it through create and block on ShowDialog, and confirm
 * then reads the answer that the button handlers stored before closing.
 */
using System.Windows;
using System.Windows.Input;

namespace TelneRen.Controls;

public partial class Alert : System.Windows.Window
{
    /// <summary>
    /// Starts false and only the yes handler sets it true, so closing the window any other way
    /// makes confirm return false.
    /// </summary>
    private bool _result;

    /// <summary>
    /// 제목과 메시지를 채우고, 확인형이면 아니오 버튼을 함께 보인다.
    /// </summary>
    private Alert(string title, string message, bool isConfirm)
    {
        InitializeComponent();

        txtTitle.Text = title;
        txtMessage.Text = message;

        if (isConfirm)
        {
            btnNo.Visibility = Visibility.Visible;
            btnYes.Content = L.i["Common_Yes"];
        }
        else
        {
            btnNo.Visibility = Visibility.Collapsed;
            btnYes.Content = L.i["Common_Ok"];
        }
    }

    // 예/아니오. 예면 true
    public static bool confirm(System.Windows.Window owner, string message, string? title = null)
    {
        var alert = create(title ?? L.i["Common_ConfirmTitle"], message, isConfirm: true, owner);
        alert.ShowDialog();
        return alert._result;
    }

    // 확인만
    public static void info(System.Windows.Window owner, string message, string? title = null)
    {
        var alert = create(title ?? L.i["Common_InfoTitle"], message, isConfirm: false, owner);
        alert.ShowDialog();
    }

    // 소유자가 로드된 창이면 그 위에, 아니면 화면 중앙에 띄운다.
    private static Alert create(string title, string message, bool isConfirm, System.Windows.Window? owner)
    {
        var alert = new Alert(title, message, isConfirm);
        // An owner that has not been shown yet is not attached, and the dialog centers on the
        // screen instead.
        if (owner != null && owner.IsLoaded)
        {
            alert.Owner = owner;
        }
        else
        {
            alert.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        return alert;
    }

    private void onYesClick(object sender, RoutedEventArgs e) { _result = true; Close(); }
    private void onNoClick(object sender, RoutedEventArgs e) { _result = false; Close(); }
    private void onHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, so presses with other buttons are ignored.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
}
