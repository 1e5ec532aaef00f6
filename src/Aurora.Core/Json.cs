/*
 * Shares one serializer setup that matches property names case-insensitively, writes indented
 * JSON, omits null properties, and reads and writes enums as names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Aurora.Core;
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };
}
