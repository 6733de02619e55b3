/*
 * A dialog where the guest chooses how many minutes to lock the seat for. After the window closes,
 * resultMinutes holds the choice: null on cancel, 0 for the no-reserve button, otherwise the
 * minutes entered. A one-second timer re-reads the live session through refresh, which recomputes
 * the remaining time and the _maxMinutes cap. normalize clamps the hour and minute boxes to that
 * cap on every edit, on focus loss and before confirming. The static _current and isOpen let
 * closeIfOpen dismiss the open dialog from elsewhere.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Kafe;
using TelneRen.Models;
using TelneRen.Utils;

namespace TelneRen.Windows;

// 사용자가 자기 시간으로 잠그기 창. 팝업이 열려 있는 동안도 남은 시간을 짧은 주기로 갱신해 초과 입력을 막는다.
// `TelneRen::Windows` : 좌석 잠그기 시간 입력창.
public partial class ScreenLockSetupWindow : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private static ScreenLockSetupWindow? _current;
    /// <summary>
    /// The cap in whole minutes, recomputed by refresh; at zero the Start button is disabled.
    /// </summary>
    private long _maxMinutes;
    /// <summary>
    /// Serves as the cap when the session has no end, and as the parse limit for the hours box.
    /// </summary>
    private const long _noEndMaxMinutes = 24 * 60;
    private const long _defaultMinutes = 30;

    public int? resultMinutes { get; private set; }
    public static bool isOpen { get; private set; }

    // 좌석 이용이 끝난 경우 열린 입력창을 닫는다.
    public static void closeIfOpen()
    {
        _current?.Close();
    }

    public ScreenLockSetupWindow()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => refresh();
        Loaded += (_, _) =>
        {
            refresh();
            if (!isOpen) return; // 좌석 이용이 끝나 refresh 가 창을 닫았다.

            // 바로 타이핑해 좌석 시간을 지정할 수 있도록 처음부터 사용가능 시간으로 둔다.
            long initialMin = Math.Min(_defaultMinutes, _maxMinutes);
            // Example: with 12 minutes left, initialMin is 12, so the boxes show 0 and 12; with
            // ample time it is 30, giving 0 and 30.
            hoursBox.Text = (initialMin / 60).ToString(CultureInfo.InvariantCulture);
            minutesBox.Text = (initialMin % 60).ToString(CultureInfo.InvariantCulture);
            _timer.Start();
            minutesBox.Focus();
            minutesBox.SelectAll();
        };
        // This is set in the constructor, before Loaded, so the isOpen check after refresh can
        // tell that refresh closed the window.
        isOpen = true;
        _current = this;
        Closed += (_, _) =>
        {
            _timer.Stop();
            isOpen = false;
            // The static is cleared only while it still points at this window, so a newer dialog
            // is not forgotten.
            if (_current == this) _current = null;
        };
    }

    private void refresh()
    {
        var session = Store.getLiveSession();
        if (session == null) { Close(); return; }
        long nowMs = ServerClock.nowMs();
        SessionView view = SessionCalc.calculate(session, nowMs);
        // A floorEndMs of long.MaxValue means the session has no end, so the cap becomes 24 hours.
        if (view.floorEndMs == long.MaxValue)
        {
            remainText.Text = ScreenLock.formatRemain(long.MaxValue);
            _maxMinutes = _noEndMaxMinutes;
        }
        else
        {
            // Remaining time is measured against the billing clock and floored at zero. For
            // example, 125,400 ms left gives _maxMinutes of 2, dropping the partial minute.
            long remainMs = Math.Max(0, view.floorEndMs - SessionCalc.billingNowMs(session, nowMs));
            remainText.Text = ScreenLock.formatRemain(remainMs);
            _maxMinutes = remainMs / 60000;
        }
        long rate = SessionCalc.getSeatRate(session);
        rateText.Visibility = rate > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (rate > 0) rateText.Text = L.i["Info_SeatRate"] + L.i.f("Info_SeatRateValueFormat", Money.format(rate));
        maxText.Text = L.i.f("ScreenLock_MaxFormat", $"{_maxMinutes / 60}:{_maxMinutes % 60:D2}");
        startButton.IsEnabled = _maxMinutes >= 1;
        // Re-clamps the current entry as the cap shrinks while time runs down.
        normalize(false);
    }

    private void onPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
        else if (e.Key == Key.Enter && e.OriginalSource is TextBox)
        {
            // Start 버튼이 기본값으로 지정되어 있지 않아도 입력 칸의 Enter가 바로 설정을 확정한다.
            e.Handled = true;
            onStartClick(sender, e);
        }
    }

    private void onDigitsPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Any typed text that contains a non-digit is swallowed.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void onTimeChanged(object sender, TextChangedEventArgs e)
    {
        // InitializeComponent 안에서 TextChanged가 발생할 때를 컨트롤 초기화 전으로 보고 무시해야 한다.
        if (hoursBox == null || minutesBox == null) return;
        // Any edit hides an earlier error message.
        messageText.Visibility = Visibility.Collapsed;
        normalize(false);
    }

    private void onTimeLostFocus(object sender, RoutedEventArgs e)
    {
        normalize(true);
    }

    private void normalize(bool isLeaving)
    {
        // 설정한 잠그기 시간은 좌석 사용가능 시간보다 길지 않도록 한다. 입력 중에는 등록 불가 문구가 뜨지 않도록 여기서 보정한다.
        long h = Math.Min(readPart(hoursBox, _noEndMaxMinutes), _maxMinutes / 60);
        long m = Math.Min(readPart(minutesBox, 59), 59);
        // Example: with a cap of 95 minutes and an entry of 2:50, h becomes min(2, 1) = 1. Then
        // 1*60 + 50 = 110 exceeds 95, so m becomes 35.
        if (h * 60 + m > _maxMinutes) m = Math.Max(0, _maxMinutes - h * 60);
        setPart(hoursBox, h, isLeaving);
        setPart(minutesBox, m, isLeaving);
    }

    private static long readPart(TextBox box, long max)
    {
        // Empty text reads as 0; otherwise the text goes to Money.parse with max as its limit
        // argument.
        if (box.Text.Length == 0) return 0;
        return Money.parse(box.Text, max);
    }

    private static void setPart(TextBox box, long value, bool isLeaving)
    {
        if (box.Text.Length == 0 && !isLeaving) return; // 타이핑 중 빈 칸은 그대로 둔다.
        string text = value.ToString(CultureInfo.InvariantCulture);
        if (box.Text == text) return;
        box.Text = text;
        // Puts the caret at the end after a rewrite so typing continues after the digits.
        box.CaretIndex = text.Length;
    }

    private void onNoReserveClick(object sender, RoutedEventArgs e)
    {
        resultMinutes = 0;
        Close();
    }

    private void onCancelClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void onStartClick(object sender, RoutedEventArgs e)
    {
        // Needed for Enter presses, which call this handler even while the button is disabled.
        if (!startButton.IsEnabled) return;
        // Passes isLeaving as true so empty boxes are written as 0 before they are read.
        normalize(true);
        long min = readPart(hoursBox, _noEndMaxMinutes) * 60 + readPart(minutesBox, 59);
        if (min <= 0)
        {
            messageText.Text = L.i["ScreenLock_ErrorZero"];
            messageText.Visibility = Visibility.Visible;
            minutesBox.Focus();
            minutesBox.SelectAll();
            return;
        }
        // Clamped to the int range because the result is an int?.
        resultMinutes = (int)Math.Min(min, int.MaxValue);
        Close();
    }
}
