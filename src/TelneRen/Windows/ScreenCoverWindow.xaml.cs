/*
 * Shows a window over a given screen rectangle with the current wallpaper and a scrim. It follows
 * wallpaper and store changes until it closes. It refuses to close unless allowClose is set or the
 * program is shutting down.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using TelneRen.Utils;

namespace TelneRen.Windows;

public partial class ScreenCoverWindow : Window
{
    private readonly int _x;
    private readonly int _y;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Must be true for Close to succeed outside shutdown, because the Closing handler cancels the
    /// close otherwise.
    /// </summary>
    internal bool allowClose;

    public ScreenCoverWindow(int x, int y, int width, int height)
    {
        _x = x;
        _y = y;
        _width = width;
        _height = height;
        InitializeComponent();
        applyWallpaper(Wallpaper.image);
        Wallpaper.changed += onWallpaperChanged;
        Models.Store.changed += onStoreChanged;
        Closing += (_, e) =>
        {
            if (!allowClose && !Global.isShuttingDown) e.Cancel = true;
        };
        Closed += (_, _) =>
        {
            // The handlers are removed on close so the static events no longer reference this
            // closed window.
            Wallpaper.changed -= onWallpaperChanged;
            Models.Store.changed -= onStoreChanged;
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Both calls run here because they need the native window handle, which exists from source
        // initialization onward.
        WindowZOrder.preventActivation(this);
        WindowZOrder.moveTo(this, _x, _y, _width, _height);
    }

    private void onWallpaperChanged(BitmapImage? next)
    {
        Dispatcher.BeginInvoke((Action)(() => applyWallpaper(next)));
    }

    private void onStoreChanged(Models.Store store)
    {
        // A store change reapplies the same image so that the Stretch value from
        // LoginWindow.toStretch is read again.
        Dispatcher.BeginInvoke((Action)(() => applyWallpaper(Wallpaper.image)));
    }

    private void applyWallpaper(BitmapImage? next)
    {
        wallpaperImage.Source = next;
        wallpaperImage.Stretch = LoginWindow.toStretch();
        // The scrim is shown only when there is a wallpaper image.
        wallpaperScrim.Visibility = next == null ? Visibility.Collapsed : Visibility.Visible;
    }
}
