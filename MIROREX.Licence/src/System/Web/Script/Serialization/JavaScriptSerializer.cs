/*
 * Offers Serialize and Deserialize on top of System.Text.Json. A request for Dictionary<string,
 * object> walks a JsonDocument by hand, so values come back as strings, longs, doubles, bools,
 * nulls, nested dictionaries and lists rather than JsonElement.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace System.Web.Script.Serialization
{
    /// <summary>
    /// Hand-written shim: the tiny slice of the old JavaScriptSerializer the licence
    /// client uses, backed by System.Text.Json so the plugin builds on modern .NET.
    /// </summary>
    public class JavaScriptSerializer
    {
        public string Serialize(object o)
        {
            return JsonSerializer.Serialize(o);
        }

        public T Deserialize<T>(string s)
        {
            if (typeof(T) == typeof(Dictionary<string, object>))
                using (var doc = JsonDocument.Parse(s))
                    return (T)(object)ToDict(doc.RootElement);
            // Any other target type uses JsonSerializer's default options.
            return JsonSerializer.Deserialize<T>(s);
        }

        /// <summary>
        /// Throws when the element is not an object; Token, State and Post catch that.
        /// </summary>
        private static Dictionary<string, object> ToDict(JsonElement e)
        {
            var d = new Dictionary<string, object>();
            // A duplicate key keeps its last value.
            foreach (var p in e.EnumerateObject()) d[p.Name] = Val(p.Value);
            return d;
        }

        private static object Val(JsonElement v)
        {
            switch (v.ValueKind)
            {
                case JsonValueKind.Object: return ToDict(v);
                case JsonValueKind.Array:
                    var l = new List<object>();
                    foreach (var x in v.EnumerateArray()) l.Add(Val(x));
                    return l;
                case JsonValueKind.String: return v.GetString();
                // Whole numbers that fit in a long come back as long, anything else as double,
                // which ToLong in LicenceClient then converts.
                case JsonValueKind.Number: return v.TryGetInt64(out long n) ? (object)n : v.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
