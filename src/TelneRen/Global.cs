namespace TelneRen
{
    public static class Global
    {
        public static readonly string version = typeof(Global).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        public static string versionText => "v" + version;

        // 윈도우가 세션을 끝내거나 앱이 끝나는 중. 창들이 닫힘을 막지 않는다.
        public static volatile bool isShuttingDown;

        public static Settings settings { get; set; } = new Settings();
    }
}
