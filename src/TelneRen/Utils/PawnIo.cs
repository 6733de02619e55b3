using Microsoft.Win32;

namespace TelneRen.Utils
{
    // LibreHardwareMonitor 가 CPU 의 MSR 을 읽을 때 쓰는 PawnIO 드라이버가 있는지 본다.
    public static class PawnIo
    {
        const string _serviceKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\PawnIO";

        // requestedBy 는 하드웨어 보고에 그대로 실린다.
        public static (bool canUseMsr, string requestedBy) ensure()
        {
            try
            {
                if (!OperatingSystem.IsWindows()) return (false, "unsupported");
                bool installed = Registry.GetValue(_serviceKey, "ImagePath", null) != null;
                return installed ? (true, "installed") : (false, "missing");
            }
            catch (Exception e)
            {
                wLibrary.wLogger.log(e, "[Hardware] Failed to check the PawnIO driver.");
                return (false, "error");
            }
        }
    }
}
