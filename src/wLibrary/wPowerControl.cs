/*
 * Runs shutdown.exe with force and a zero delay to restart or power off the machine. The methods
 * return once the process has started, and a failure to start it is only logged.
 */
using System.Diagnostics;

namespace wLibrary;

// 윈도우를 강제로 다시 시작하거나 끈다.
public static class wPowerControl
{
    public static void restart() => run("/r /f /t 0");

    public static void off() => run("/s /f /t 0");

    static void run(string arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo("shutdown.exe", arguments) { CreateNoWindow = true, UseShellExecute = false });
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Power] Failed to run shutdown.exe. (arguments=" + arguments + ")");
        }
    }
}
