/*
 * A language code and display name listed on the login screen.
 */
namespace TelneRen
{
    public class LanguageItem
    {
        public string code { get; set; } = "";
        public string name { get; set; } = "";
    }
}
