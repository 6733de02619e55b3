namespace TelneRen.Resources;

// counter 에 번역을 맡긴다 (번역 서비스는 counter 가 가진다).
public static class MessageTranslator
{
    // "vi-vn" → "vi"
    public static string toTarget(string uiCode) => uiCode.Split('-')[0].ToLowerInvariant();

    // null = 실패
    public static Task<string?> translateAsync(string text, string target) => Wmsc.translateAsync(text, target);

    public static bool isSame(string original, string translated)
        => string.Equals(original.Trim(), translated.Trim(), StringComparison.OrdinalIgnoreCase);
}
