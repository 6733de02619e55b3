using System.IO;

namespace TelneRen.Utils
{
    // 언어마다 실행 폴더의 voice/코드 에 둔 음성
    public static class VoicePack
    {
        // 없으면 null
        public static string? get(string lang)
        {
            string path = Path.Combine(AppFolders.appDirectory, "voice", lang);
            return Directory.Exists(path) ? path : null;
        }
    }
}
