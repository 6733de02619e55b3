/*
 * Plays a language's voice clip and prefers a file made for the given minutes. Example: lang vi,
 * clip warn and minutes 5 try voice/vi/warn_5.wav, then voice/vi/warn.wav; if neither exists,
 * nothing plays.
 */
using System.IO;
using System.Media;
using wLibrary;

namespace TelneRen.Utils
{
    public static class VoicePlayer
    {
        // clip_분.wav 가 있으면 그것을, 없으면 clip.wav 를 읽어 준다.
        public static void play(string lang, string clip, int minutes)
        {
            string? folder = VoicePack.get(lang);
            if (folder == null) return;
            string path = Path.Combine(folder, clip + "_" + minutes + ".wav");
            if (!File.Exists(path)) path = Path.Combine(folder, clip + ".wav");
            if (!File.Exists(path)) return;
            try
            {
                // Play returns without waiting for the sound to finish; a failure is only logged.
                new SoundPlayer(path).Play();
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Voice] Failed to play a clip. (path=" + path + ")");
            }
        }
    }
}
