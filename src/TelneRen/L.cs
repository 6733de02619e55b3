/*
 * Screen text for one language at a time, read from embedded resources named "Texts.<code>.json"
 * into a string dictionary. The single instance starts on the default code. load swaps the
 * dictionary, culture and code together, and leaves all three unchanged if the resource is
 * missing.
 */
using System.Globalization;
using System.Text.Json;
using wLibrary;

namespace TelneRen
{
    /// <summary>
    /// 한 언어의 화면 글자. 언어마다 앱에 넣은 JSON 파일(Texts/코드.json) 하나.
    /// </summary>
    public class L
    {
        public const string defaultCode = "vi-vn";

        public static L i { get; } = new L();

        Dictionary<string, string> _texts = new();
        CultureInfo _culture = CultureInfo.InvariantCulture;
        /// <summary>
        /// Remembers the "code/key" pairs already logged, so each missing key is logged only once
        /// per language. Access to the set is locked.
        /// </summary>
        readonly HashSet<string> _loggedMissing = new();

        public string code { get; private set; } = "";

        L()
        {
            load(defaultCode);
        }

        // 없는 키는 키를 그대로 보이고 한 번만 기록한다.
        public string this[string key]
        {
            get
            {
                if (_texts.TryGetValue(key, out var text)) return text;
                lock (_loggedMissing)
                {
                    if (_loggedMissing.Add(code + "/" + key)) wLogger.log($"[L] Missing text. (lang={code}, key={key})");
                }
                return key;
            }
        }

        /// <summary>
        /// Formats with the loaded language's culture, so numbers and dates follow that language.
        /// </summary>
        public string f(string key, params object?[] args) => string.Format(_culture, this[key], args);

        // 언어를 바꾼다. 없는 언어면 지금 언어를 그대로 둔다.
        public void load(string code)
        {
            var texts = read(code);
            if (texts == null)
            {
                wLogger.log($"[L] Unknown language. Keeping the current one. (lang={code}, current={this.code})");
                return;
            }
            _texts = texts;
            _culture = CultureInfo.GetCultureInfo(code);
            this.code = code;
        }

        public static List<LanguageItem> getList()
        {
            return typeof(L).Assembly.GetManifestResourceNames()
                .Where(i => i.StartsWith("Texts.") && i.EndsWith(".json"))
                .Select(i => i["Texts.".Length..^".json".Length])
                .Select(code => new LanguageItem { code = code, name = read(code)?.GetValueOrDefault("Language_Name") ?? code })
                .OrderBy(i => i.code)
                .ToList();
        }

        static Dictionary<string, string>? read(string code)
        {
            using var stream = typeof(L).Assembly.GetManifestResourceStream("Texts." + code + ".json");
            return stream == null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        }
    }
}
