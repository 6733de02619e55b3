/*
 * Loads the store's wallpaper when its revision changes, caches the bytes on disk under the hash
 * name, and publishes the decoded image through image and changed. _revision records the last
 * revision applied, and _isLoading lets only one load run at a time.
 */
using System.IO;
using System.Windows.Media.Imaging;
using TelneRen.Models;
using wLibrary;

namespace TelneRen.Utils
{
    // 매장이 고른 배경화면. counter 에서 받아 해시 이름으로 디스크에 둔다.
    public static class Wallpaper
    {
        static readonly string _directory = Path.Combine(AppFolders.rootDirectory, "wallpaper");
        /// <summary>
        /// -1 matches no revision, so the first refresh always loads, even when the result is no
        /// wallpaper.
        /// </summary>
        static long _revision = -1;
        static int _isLoading;

        public static BitmapImage? image { get; private set; }

        // 아무 스레드에서나 발동
        public static event Action<BitmapImage?>? changed;

        // 매장 상태를 받을 때마다. 배경화면이 바뀌었을 때만 새로 읽는다.
        public static void refresh(Store store)
        {
            // A store without a wallpaper counts as revision 0.
            long revision = store.hasWallpaper ? store.wallpaperRevision : 0;
            // A refresh that arrives during a load is dropped. Because _revision is set only after
            // success, a later refresh retries.
            if (revision == _revision || Interlocked.Exchange(ref _isLoading, 1) != 0) return;
            _ = loadAsync(store, revision);
        }

        static async Task loadAsync(Store store, long revision)
        {
            try
            {
                BitmapImage? next = null;
                if (store.hasWallpaper)
                {
                    // The file is named by hash, or by revision when the hash is empty; for
                    // example, revision 7 gives 7.img.
                    string path = Path.Combine(_directory, (store.wallpaperHash.Length > 0 ? store.wallpaperHash : revision.ToString()) + ".img");
                    byte[]? bytes = File.Exists(path) ? await File.ReadAllBytesAsync(path) : await Wmsc.wallpaperAsync();
                    if (bytes == null || bytes.Length == 0) return;  // 다음에 다시
                    if (!File.Exists(path))
                    {
                        Directory.CreateDirectory(_directory);
                        await File.WriteAllBytesAsync(path, bytes);
                    }
                    next = ProductImageCache.decode(bytes, 0);
                }
                // This is also reached with next still null when the store has no wallpaper, which
                // clears the image.
                _revision = revision;
                image = next;
                wLogger.log($"[Wallpaper] Applied. (revision={revision})");
                changed?.Invoke(next);
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Wallpaper] Failed to load the wallpaper.");
            }
            finally
            {
                Interlocked.Exchange(ref _isLoading, 0);
            }
        }
    }
}
