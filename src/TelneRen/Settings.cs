using System.Text.Json;
using System.Security.Cryptography;

namespace TelneRen
{
    public class Settings
    {
        public string language { get; set; } = "vi-vn";
        public string unlockKey { get; set; } = "";
    }
}
