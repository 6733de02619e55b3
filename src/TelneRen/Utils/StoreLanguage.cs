/*
 * Takes the store's default language for the seat only when that default changes, saves it in
 * settings and reloads strings on the UI thread when an application exists.
 */
using System.Windows;
using TelneRen.Models;
using wLibrary;

namespace TelneRen.Utils
{
    // 매장의 기본 언어가 바뀌면 좌석의 언어로 삼는다.
    public static class StoreLanguage
    {
        static readonly object _lock = new();
        static string _last = "";

        public static void onLive(Store store)
        {
            string code = store.clientDefaultLanguage ?? "";
            lock (_lock)
            {
                // _last tracks the store's value, not the seat's. Example: with the store on vi
                // and the user switching to en, later reports of vi return here, so en stays until
                // the store picks another default.
                if (code.Length == 0 || code == _last) return;
                _last = code;
                if (code == Global.settings.language) return;
                Global.settings.language = code;
                Global.settings.save();
            }
            wLogger.log("[Language] The store's default language changed. (lang=" + code + ")");
            if (Application.Current != null) Application.Current.Dispatcher.BeginInvoke(() => L.i.load(code));
            else L.i.load(code);
        }
    }
}
