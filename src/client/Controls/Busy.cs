/*
 * Shows a dark overlay with a spinning arc and a message over a window while an async task runs,
 * then removes it. runAsync gets a root panel from getRoot, copies the corner radius of a leading
 * Border, builds the overlay with create and createSpinner, and adds it on top. It then awaits the
 * task and removes the overlay in finally, so the overlay goes away whether the task succeeds or
 * throws. The non-generic overload wraps its task to return null and reuses the generic path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TelneRen.Controls;

/// <summary>
/// 긴 비동기 작업 동안 창을 덮어 상호작용을 막는 오버레이.
/// 도는 원호와 메시지를 보여 주고, 작업이 끝나면 걷어 낸다.
/// </summary>
public static class Busy
{
    public static async Task<T> runAsync<T>(System.Windows.Window owner, string message, Func<Task<T>> task)
    {
        var root = getRoot(owner);
        var cornerRadius = getCornerRadius(root);

        var overlay = create(message, cornerRadius);
        if (root != null)
        {
            // Spans of 9999 let the overlay cover every row and column of a Grid root, and z-index
            // 9999 puts it above its siblings; when root is null the task still runs, just without
            // an overlay.
            Grid.SetRowSpan(overlay, 9999);
            Grid.SetColumnSpan(overlay, 9999);
            Panel.SetZIndex(overlay, 9999);
            root.Children.Add(overlay);
        }

        try
        {
            return await task();
        }
        finally
        {
            // Removal sits in finally, so an exception from the task still propagates after the
            // overlay is gone.
            root?.Children.Remove(overlay);
        }
    }

    public static Task runAsync(System.Windows.Window owner, string message, Func<Task> task)
    {
        return runAsync<object?>(owner, message, async () =>
        {
            await task();
            return null;
        });
    }

    // 창의 콘텐츠가 패널이면 그대로 쓰고, 아니면 콘텐츠를 Grid로 감싸 그 위에 오버레이를 올린다.
    private static Panel? getRoot(System.Windows.Window owner)
    {
        if (owner.Content is Panel panel) return panel;
        if (owner.Content is not UIElement uiElement) return null;

        // Content is cleared first because a WPF element can have only one parent; the wrapping
        // Grid stays after the task, so later calls take the Panel branch.
        owner.Content = null;
        var grid = new Grid();
        grid.Children.Add(uiElement);
        owner.Content = grid;
        return grid;
    }

    // 첫 자식이 Border면 오버레이도 그 둥근 모서리를 따른다.
    private static CornerRadius getCornerRadius(Panel? root)
    {
        // A null root makes the comparison false, giving a zero radius.
        if (root?.Children.Count > 0 && root.Children[0] is Border border)
            return border.CornerRadius;
        return default;
    }

    private static Border create(string message, CornerRadius cornerRadius)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        stack.Children.Add(createSpinner());
        stack.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = Brushes.White,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
        });

        // An alpha of 0xCC is 204 of 255, a mostly opaque black that dims the content underneath.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)),
            CornerRadius = cornerRadius,
            Child = stack,
        };
    }

    private static UIElement createSpinner()
    {
        var track = new Ellipse
        {
            Width = 36,
            Height = 36,
            Stroke = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)),
            StrokeThickness = 4,
        };

        // Dash lengths are multiples of StrokeThickness, so 21 and 7 become 84 and 28 units, a
        // long arc and a gap; the centered origin makes it rotate in place.
        var arc = new Ellipse
        {
            Width = 36,
            Height = 36,
            Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0xD6, 0x00)),
            StrokeThickness = 4,
            StrokeDashArray = new DoubleCollection { 21, 7 },
            StrokeDashCap = PenLineCap.Round,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(),
        };

        ((RotateTransform)arc.RenderTransform).BeginAnimation(
            RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            });

        // The track is added before the arc so the arc draws on top of it.
        var grid = new Grid { Width = 36, Height = 36 };
        grid.Children.Add(track);
        grid.Children.Add(arc);
        return grid;
    }
}
