/*
 * Registers the app to start when the current user logs on, preferring a Task Scheduler task
 * created through the COM "Schedule.Service" object and falling back to a per-user Run registry
 * value. ensureRegistered resolves the program to launch, tries registerTask, and on success
 * deletes any leftover Run value; only on failure does it call fallbackToRunKey, which writes the
 * Run value only when EnableLUA is 0. registerTask, fallbackToRunKey and removeRunKey catch and
 * log their own exceptions.
 */
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace TelneRen.Utils;

// 키오스크 PC에 로그온하면 Windows가 이 엔트리로 자동 기동한다.
//
// 등록을 항상 재확인하고, 스케줄러가 실패하면 Run 레지스트리를 폴백으로 쓴다.
// 스케줄러가 정상이면 Run 레지스트리는 쓰지 않는다.

public static class Startup
{
    /// <summary>
    /// Serves as both the scheduled task name and the Run value name, so the fallback and its
    /// cleanup act on the same entry.
    /// </summary>
    private const string _taskName = "TelneRen";
    /// <summary>
    /// Opened under HKEY_CURRENT_USER, so writing or deleting it needs no elevation.
    /// </summary>
    private const string _runKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Read under HKEY_LOCAL_MACHINE by isUacDisabled.
    /// </summary>
    private const string _uacKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    // TASK_TRIGGER_LOGON = 9, TASK_ACTION_EXEC = 0, TASK_CREATE_OR_UPDATE = 6,
    // TASK_LOGON_INTERACTIVE_TOKEN = 3, TASK_RUNLEVEL_HIGHEST = 1, TASK_INSTANCES_IGNORE_NEW = 2,
    // TASK_PRIORITY_NORMAL = 4.
    private const int TASK_TRIGGER_LOGON = 9;
    private const int TASK_ACTION_EXEC = 0;
    private const int TASK_CREATE_OR_UPDATE = 6;
    private const int TASK_LOGON_INTERACTIVE_TOKEN = 3;
    private const int TASK_RUNLEVEL_HIGHEST = 1;
    private const int TASK_INSTANCES_IGNORE_NEW = 2;
    private const int TASK_PRIORITY_NORMAL = 4;

    /// <summary>
    /// Can be repeated on every start, because the task is registered with create-or-update.
    /// </summary>
    public static void ensureRegistered()
    {
        var exePath = getEntryPath();
        // Environment.ProcessPath can be null, so a null here stops all registration.
        if (string.IsNullOrEmpty(exePath))
        {
            wLibrary.wLogger.log("[Startup] Could not resolve the executable path. Skipped.");
            return;
        }

        // Cleanup follows only a successful registration; otherwise the Run value is left for
        // fallbackToRunKey to write.
        if (registerTask(exePath))
        {
            removeRunKey();
            return;
        }

        fallbackToRunKey(exePath);
    }

    // 버전 폴더 layout에서는 root의 런처(KafeLauncher.exe)를 등록한다.
    // 런처가 없거나 앱만 단독으로 돌리는 legacy layout에서는 자기 자신을 건다.
    private static string? getEntryPath()
    {
        // In the versioned layout the root launcher is registered.
        if (AppFolders.isVersioned)
        {
            var viaCurrent = Path.Combine(AppFolders.rootDirectory, AppFolders.launcherFileName);
            if (File.Exists(viaCurrent))
            {
                return viaCurrent;
            }

            wLibrary.wLogger.log("[Startup] The launcher is missing. Registering this executable instead. " +
                                 $"(path={viaCurrent})");
        }

        return Environment.ProcessPath;
    }

    private static bool registerTask(string exePath)
    {
        try
        {
            // Returns null when the ProgID is not registered on this machine, which is logged
            // rather than thrown.
            var scheduler = Type.GetTypeFromProgID("Schedule.Service");
            if (scheduler == null)
            {
                wLibrary.wLogger.log("[Startup] Task Scheduler is not available.");
                return false;
            }

            dynamic service = Activator.CreateInstance(scheduler)!;
            // With no arguments, connects to the local scheduler as the current user.
            service.Connect();

            const string folder = "\\";
            // Zero is the only flags value NewTask accepts.
            dynamic task = service.NewTask(0);

            task.RegistrationInfo.Description = "손님 PC 키오스크(TelneRen)를 로그온 시 자동 실행합니다.";
            task.RegistrationInfo.Author = "LANRENOR";

            // 현재 로그온한 계정으로 실행한다.
            var account = WindowsIdentity.GetCurrent().Name;

            // An interactive token with the current account means no password is stored. The task
            // runs in that user's session, and the highest run level gives it the elevated token.
            task.Principal.UserId = account;
            task.Principal.LogonType = TASK_LOGON_INTERACTIVE_TOKEN;
            task.Principal.RunLevel = TASK_RUNLEVEL_HIGHEST;

            // "PT0S" is a zero ISO 8601 duration, which turns off the execution time limit.
            task.Settings.ExecutionTimeLimit = "PT0S";
            task.Settings.DisallowStartIfOnBatteries = false;
            task.Settings.StopIfGoingOnBatteries = false;
            task.Settings.IdleSettings.StopOnIdleEnd = false;
            // If the task is already running when the trigger fires again, the new start is
            // dropped instead of launching a second copy.
            task.Settings.MultipleInstances = TASK_INSTANCES_IGNORE_NEW;
            task.Settings.Priority = TASK_PRIORITY_NORMAL;
            task.Settings.Enabled = true;
            task.Settings.Hidden = false;

            dynamic trigger = task.Triggers.Create(TASK_TRIGGER_LOGON);
            trigger.Id = "Logon";
            // Limits the trigger to this account's logon rather than any user's.
            trigger.UserId = account;
            trigger.Enabled = true;

            dynamic action = task.Actions.Create(TASK_ACTION_EXEC);
            action.Path = exePath;
            // Falls back to the app's base directory when the path has no directory part.
            action.WorkingDirectory = Path.GetDirectoryName(exePath) ?? wLibrary.wCommon.baseDirectory;

            dynamic folderRef = service.GetFolder(folder);
            // Create-or-update overwrites an existing task of the same name, so repeated calls do
            // not fail as duplicates.
            folderRef.RegisterTaskDefinition(_taskName, task, TASK_CREATE_OR_UPDATE, null!, null!, TASK_LOGON_INTERACTIVE_TOKEN, null!);

            wLibrary.wLogger.log($"[Startup] Registered the logon task. (task={_taskName}, user={account}, path={exePath})");
            return true;
        }
        catch (Exception ex)
        {
            wLibrary.wLogger.log(ex, "[Startup] Failed to register the logon task");
            return false;
        }
    }

    // 스케줄러가 실패했을 때만 들어온다.
    // UAC가 꺼져 있어야 Run 경로로 관리자 권한으로 뜬다. UAC가 켜져 있으면 Run 경로는
    // 표준 토큰으로 TelneRen를 띄우기 때문에 아예 등록하지 않는다.
    private static void fallbackToRunKey(string exePath)
    {
        try
        {
            // A Run entry starts with a standard token unless UAC is off.
            if (!isUacDisabled())
            {
                wLibrary.wLogger.log("[Startup] UAC is enabled, so a Run entry could not start this elevated app. " +
                                     "No fallback was registered — this PC will not start TelneRen automatically.");
                return;
            }

            // CreateSubKey creates the Run key if it is missing, so a null result is unusual.
            using var run = Registry.CurrentUser.CreateSubKey(_runKeyPath, true);
            if (run == null)
            {
                wLibrary.wLogger.log("[Startup] Could not open the Run key.");
                return;
            }

            // Quoting keeps a path with spaces read as a single program.
            run.SetValue(_taskName, $"\"{exePath}\"", RegistryValueKind.String);
            wLibrary.wLogger.log($"[Startup] Fell back to a Run entry because the task could not be created. " +
                                 $"(name={_taskName}, path={exePath}) UAC is disabled on this PC, so it will start elevated.");
        }
        catch (Exception ex)
        {
            wLibrary.wLogger.log(ex, "[Startup] Failed to register the Run entry fallback");
        }
    }

    // 이번에 스케줄러가 성공했는데 예전 폴백이 남아 있으면 TelneRen가 두 번 뜬다.
    private static void removeRunKey()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(_runKeyPath, true);
            // Returns early when either the key or the value is missing, so nothing is logged.
            if (run?.GetValue(_taskName) == null)
            {
                return;
            }

            // Passing false means a missing value does not throw.
            run.DeleteValue(_taskName, false);
            wLibrary.wLogger.log("[Startup] Removed the stale Run entry left by an earlier fallback.");
        }
        catch (Exception ex)
        {
            wLibrary.wLogger.log(ex, "[Startup] Failed to remove the stale Run entry");
        }
    }

    private static bool isUacDisabled()
    {
        using var policy = Registry.LocalMachine.OpenSubKey(_uacKeyPath, false);
        // A missing key or value, or a non-integer value, yields false, so UAC counts as enabled
        // and no fallback is written.
        return policy?.GetValue("EnableLUA") is int value && value == 0;
    }
}
