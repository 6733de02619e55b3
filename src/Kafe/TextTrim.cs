/*
 * A tooltip handler that measures a TextBlock's full text and suppresses the tooltip when the text
 * fits.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Kafe;

public static class TextTrim
{
    // 글자가 잘렸을 때만 툴팁을 띄운다.
    public static void onToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (sender is not TextBlock text) return;
        var typeface = new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch);
        var full = new FormattedText(text.Text, CultureInfo.CurrentCulture, text.FlowDirection, typeface,
            text.FontSize, text.Foreground, VisualTreeHelper.GetDpi(text).PixelsPerDip);
        // Half a pixel of slack keeps layout rounding from counting as trimming. Setting Handled
        // cancels the tooltip.
        if (full.Width <= text.ActualWidth + 0.5) e.Handled = true;
    }
}
