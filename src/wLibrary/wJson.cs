/*
 * Serializes an object by its runtime type, not the declared object type, so members of derived
 * types are written too. If serialization fails, the exception is logged and the method returns
 * null.
 */
using System.Text.Json;

namespace wLibrary;

public static class wJson
{
    // 실패하면 null
    public static string? serialize(object value, bool indent)
    {
        try
        {
            return JsonSerializer.Serialize(value, value.GetType(), new JsonSerializerOptions { WriteIndented = indent });
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Json] Failed to serialize " + value.GetType().Name + ".");
            return null;
        }
    }
}
