/*
 * Lets a PasswordBox show its password as plain text when its template supplies a content host, a
 * plain TextBox and a toggle button. Turning the property on hooks Loaded, and the first
 * successful attach creates a State object and stores it in a private attached property. State
 * wires the events and keeps the two boxes in sync, using a flag so the writes it makes do not
 * echo back. While revealed, the TextBox stands in for the hidden content host, its edits flow
 * into Password, and focus moving elsewhere in the same window hides the text again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace TelneRen.Controls;

/// <summary>
/// PasswordBox에 눈 버튼으로 입력값을 보였다 가렸다 하는 기능을 붙이는 첨부 속성.
/// 템플릿의 PART_ContentHost, PART_RevealBox, PART_RevealToggle을 찾아 쓴다.
/// </summary>
public static class PasswordReveal
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(PasswordReveal),
            new PropertyMetadata(false, onIsEnabledChanged));

    /// <summary>
    /// Holds the per-box State once it is attached, and its presence is what lets attach run only
    /// once.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(State), typeof(PasswordReveal));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void onIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox pb) return;

        // Removing the handler first keeps a repeated true from subscribing twice, and a false
        // leaves the box unsubscribed.
        pb.Loaded -= onLoaded;
        if (!(bool)e.NewValue) return;

        // 로드될 때마다 붙이고, 이미 로드됐으면 바로 붙인다.
        pb.Loaded += onLoaded;
        if (pb.IsLoaded) attach(pb);
    }

    private static void onLoaded(object sender, RoutedEventArgs e) => attach((PasswordBox)sender);

    // 한 번만 붙인다. 템플릿을 먼저 적용해야 파트를 찾을 수 있다.
    private static void attach(PasswordBox pb)
    {
        if (pb.GetValue(StateProperty) is State) return;
        pb.ApplyTemplate();

        var template = pb.Template;
        if (template?.FindName("PART_ContentHost", pb) is not FrameworkElement host
            || template.FindName("PART_RevealBox", pb) is not TextBox box
            || template.FindName("PART_RevealToggle", pb) is not ToggleButton toggle)
        {
            // 파트를 못 찾으면 로그만 남긴다
            wLibrary.wLogger.log($"[UI] Failed to find the password reveal parts in the template. (name={pb.Name})");
            return;
        }

        // Storing State on the box keeps it and its event handlers alive as long as the box, and
        // marks the box as attached.
        pb.SetValue(StateProperty, new State(pb, host, box, toggle));
    }

    private sealed class State
    {
        private readonly PasswordBox _pb;
        private readonly FrameworkElement _host;
        private readonly TextBox _box;
        private readonly ToggleButton _toggle;
        /// <summary>
        /// Set while either side is being written by this code, so the change events raised by that
        /// write are not copied back to the other side.
        /// </summary>
        private bool _isSyncing;

        public State(PasswordBox pb, FrameworkElement host, TextBox box, ToggleButton toggle)
        {
            _pb = pb;
            _host = host;
            _box = box;
            _toggle = toggle;

            _toggle.Visibility = Visibility.Visible;
            _toggle.Click += onToggleClick;

            _box.TextChanged += onBoxTextChanged;
            _box.LostKeyboardFocus += onBoxLostKeyboardFocus;
            _pb.PasswordChanged += onPasswordChanged;
            _pb.GotKeyboardFocus += onPbGotKeyboardFocus;

            // 복사 시 평문이 클립보드에 남는 것 차단
            DataObject.AddCopyingHandler(_box, (_, e) => e.CancelCommand());
        }

        private bool isRevealed => _toggle.IsChecked == true;

        /// <summary>
        /// ToggleButton has already flipped IsChecked when Click fires, so isRevealed is already
        /// the new state.
        /// </summary>
        private void onToggleClick(object sender, RoutedEventArgs e) => apply(isRevealed, focus: true);

        private void apply(bool reveal, bool focus)
        {
            _toggle.IsChecked = reveal;
            // Hiding clears the TextBox so the plain text does not stay in it.
            setBoxText(reveal ? _pb.Password : "");

            _box.Visibility = reveal ? Visibility.Visible : Visibility.Hidden;
            _host.Visibility = reveal ? Visibility.Hidden : Visibility.Visible;
            // 보이는 동안에는 가려진 PasswordBox로 탭 이동하지 않는다
            if (reveal) _pb.IsTabStop = false;
            else _pb.ClearValue(Control.IsTabStopProperty);

            if (!focus) return;

            if (reveal)
            {
                _box.Focus();
                _box.CaretIndex = _box.Text.Length;
            }
            else
            {
                _pb.Focus();
                // Moves the caret to the end of the existing password so typing appends, matching
                // what the reveal branch does for the TextBox.
                EditingCommands.MoveToDocumentEnd.Execute(null, _pb);
            }
        }

        private void setBoxText(string text)
        {
            _isSyncing = true;
            try { _box.Text = text; }
            finally { _isSyncing = false; }
        }

        // 보이는 칸의 입력을 PasswordBox에 옮긴다
        private void onBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            // Marking the event handled stops TextChanged from bubbling further up the element
            // tree.
            e.Handled = true;
            if (_isSyncing) return;

            _isSyncing = true;
            try { _pb.Password = _box.Text; }
            finally { _isSyncing = false; }
        }

        // PasswordBox 쪽에서 값이 바뀌면 보이는 칸도 맞추고, 비면 다시 가린다.
        private void onPasswordChanged(object sender, RoutedEventArgs e)
        {
            // This only matters while revealed, because when hidden the TextBox is kept empty.
            if (_isSyncing || !isRevealed) return;

            // An emptied password hides the text again and returns focus to the PasswordBox only
            // if the user was typing in the TextBox.
            if (_pb.Password.Length == 0) apply(false, focus: _box.IsKeyboardFocusWithin);
            else
            {
                setBoxText(_pb.Password);
                _box.CaretIndex = _box.Text.Length;
            }
        }

        // 같은 창의 다른 곳으로 포커스가 나가면 다시 가린다
        private void onBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!isRevealed) return;

            // 포커스가 없거나 다른 창으로 가면, 또는 PasswordBox로 가면 그대로 둔다
            if (e.NewFocus is not DependencyObject dep || System.Windows.Window.GetWindow(dep) != System.Windows.Window.GetWindow(_pb)) return;
            if (ReferenceEquals(e.NewFocus, _pb)) return;
            apply(false, focus: false);
        }

        private void onPbGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // While revealed the PasswordBox is hidden, so focus that reaches it is passed to the
            // visible TextBox with the caret at the end.
            if (!isRevealed || !ReferenceEquals(e.NewFocus, _pb)) return;

            _box.Focus();
            _box.CaretIndex = _box.Text.Length;
        }
    }
}
