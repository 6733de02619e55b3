using System;
using System.IO;

namespace TelneRen.Utils {
    // File or directory paths that are resources related to client operations
    public static class AppFolders {
        // Directory of the running executable
        public static readonly string appDirectory;

        // Root directory that holds the launcher
        public static readonly string rootDirectory;

        // True if the executable runs from a numbered version folder under "app" in the root directory
        public static readonly bool isVersioned;
        public const string launcherFileName = "KafeLauncher.exe";

        static
        AppFolders() {
            appDirectory = trimEnd(AppContext.BaseDirectory);
            rootDirectory = appDirectory;

            string? parentDirectory = Path.GetDirectoryName(appDirectory);
            if (parentDirectory != null &&
                isVersionNumber(Path.GetFileName(appDirectory)) &&
                string.Equals(Path.GetFileName(parentDirectory), "app", StringComparison.OrdinalIgnoreCase)) {
                string? rootParent = Path.GetDirectoryName(parentDirectory);
                if (!string.IsNullOrEmpty(rootParent)) {
                    rootDirectory = trimEnd(rootParent);
                    isVersioned = true;
                }
            }
        }

        private static bool isVersionNumber(string name) {
            if (name.Length == 0 || name.Length > 9) {
                return false;
            }
            foreach (char c in name) {
                if (c < '0' || c > '9') {
                    return false;
                }
            }
            return true;
        }

        private static string trimEnd(string path) {
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (trimmed.EndsWith(':')) {
                return trimmed + Path.DirectorySeparatorChar;
            }
            return trimmed;
        }
    }
}
