/*
 * Appends timestamped lines to one file per local day, in a logs folder beside the executable. A
 * single lock keeps writers from different threads from interleaving. IO and permission errors are
 * swallowed, so a failed write of those kinds is simply dropped.
 */
using System.IO;
using System.Text;

namespace wLibrary;

// 날짜별 로그 파일 (실행 폴더의 logs). 여러 스레드에서 불러도 된다.
public static class wLogger
{
    static readonly object _lock = new();
    static readonly string _directory = Path.Combine(wCommon.baseDirectory, "logs");

    public static void log(string message) => write(message);

    public static void log(Exception e, string message) => write(message + Environment.NewLine + e);

    static void write(string text)
    {
        // The time is read before waiting on the lock, so it reflects when the call was made. A
        // call at 23:59:59.999 that waits past midnight still goes into the earlier day's file.
        var now = DateTime.Now;
        lock (_lock)
        {
            try
            {
                // This runs on every write, so the folder is recreated if it is deleted while the
                // program runs.
                Directory.CreateDirectory(_directory);
                File.AppendAllText(Path.Combine(_directory, now.ToString("yyyy-MM-dd") + ".log"),
                    now.ToString("HH:mm:ss.fff") + " " + text + Environment.NewLine, Encoding.UTF8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
