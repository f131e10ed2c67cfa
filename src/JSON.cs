/*
 * Parses JSON text into plain .NET values: objects become string-keyed dictionaries, arrays become
 * lists, and scalars become ints, doubles, strings, bools or null, all built before the parsed
 * document is disposed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Rendering_Window
{
    public static class JSON
    {
        public static Dictionary<string, dynamic> getData(string text)
        {
            using (JsonDocument document = JsonDocument.Parse(text))
            {
                // A root array, number, string or bool fails this cast.
                return (Dictionary<string, dynamic>)convert(document.RootElement);
            }
        }

        static object convert(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<string, dynamic> dict = new Dictionary<string, dynamic>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // A repeated key keeps its last value, because the indexer overwrites.
                        dict[property.Name] = convert(property.Value);
                    }
                    return dict;
                case JsonValueKind.Array:
                    return element.EnumerateArray().Select(convert).ToList<dynamic>();
                case JsonValueKind.Number:
                    // "Screen" indexes a list and "Audio Mode" is compared with ints
                    if (element.TryGetInt32(out int whole))
                    {
                        return whole;
                    }
                    // For example, 1 stays an int, while 0.5 or 3000000000, which do not fit
                    // Int32, become doubles.
                    return element.GetDouble();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                default:
                    // JSON null and any other kind map to null.
                    return null;
            }
        }
    }
}
