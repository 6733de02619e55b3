/*
 * Collects a new password twice, checks it locally with ClientAccountCredential.isValidPassword
 * and for a match, then sends its hash for the given login id through Wmsc.passwordSetAsync inside
 * a Busy wrapper. The server's reply decides between closing with isDone set and showing a
 * localized error in the message text. A submitting flag blocks a second submit and an Escape
 * close while a request is in flight.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Kafe;
using TelneRen.Controls;
using TelneRen.Resources;
using wLibrary;

namespace TelneRen.Windows;

/// <summary>
/// Lets the user set a new password for an account that the server
/// requires to have one set before it can be used.
/// </summary>
public partial class PasswordSetWindow : Window
{
    /// <summary>
    /// Red for errors and green for other messages, shared by every instance of the window.
    /// </summary>
    static readonly Brush _errorBrush = new SolidColorBrush(Color.FromRgb(229, 57, 53));
    static readonly Brush _infoBrush = new SolidColorBrush(Color.FromRgb(67, 160, 71));

    readonly string _loginId;
    /// <summary>
    /// True from just before the request until it returns; both the submit and Escape handlers
    /// check it.
    /// </summary>
    bool _isSubmitting;

    /// <summary>
    /// Set only when the server answers Ok, so a caller can tell success from cancel or failure
    /// once the window has closed.
    /// </summary>
    public bool isDone { get; private set; }

    public PasswordSetWindow(string loginId)
    {
        _loginId = loginId;

        InitializeComponent();

        idBox.Text = loginId;

        // Deferred to Loaded so focus lands once the window is shown.
        Loaded += (_, _) => pwBox.Focus();
    }

    void onPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || _isSubmitting)
        {
            return;
        }

        Close();
    }

    void onInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter in either box runs the same checks and request as the Submit button.
            onSubmitClick(sender, e);
        }
    }

    void onCancelClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    async void onSubmitClick(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting)
        {
            return;
        }

        string pw = pwBox.Password;
        if (!ClientAccountCredential.isValidPassword(pw))
        {
            showMessage(L.i["Signup_PasswordInvalid"], isError: true);
            pwBox.Focus();
            return;
        }

        if (pw != pwConfirmBox.Password)
        {
            showMessage(L.i["Signup_PasswordMismatch"], isError: true);
            pwConfirmBox.Focus();
            return;
        }

        _isSubmitting = true;

        // Only the hash of the password is sent. A null result is treated below as not connected.
        ClientPasswordSetResult? result = await Busy.runAsync(
            this,
            L.i["PasswordSet_Busy"],
            () => Wmsc.passwordSetAsync(_loginId, ClientAccountCredential.hash(pw)));

        // Cleared before the result is read, so the user can retry after any failure.
        _isSubmitting = false;

        if (result == null)
        {
            showMessage(L.i["Signup_NotConnected"], isError: true);
            return;
        }

        switch (result.Value)
        {
            case ClientPasswordSetResult.Ok:
                isDone = true;
                Close();
                break;

            case ClientPasswordSetResult.AlreadySet:
                showMessage(L.i["PasswordSet_ResultAlreadySet"], isError: true);
                break;

            case ClientPasswordSetResult.NotFound:
                showMessage(L.i["PasswordSet_ResultNotFound"], isError: true);
                break;

            case ClientPasswordSetResult.Throttled:
                // The throttled case reuses the profile screen's message key.
                showMessage(L.i["Profile_ResultThrottled"], isError: true);
                break;

            default:
                showMessage(L.i["PasswordSet_Failed"], isError: true);
                break;
        }
    }

    void showMessage(string text, bool isError)
    {
        messageText.Text = text;
        messageText.Foreground = isError ? _errorBrush : _infoBrush;
        messageText.Visibility = Visibility.Visible;
    }
}
