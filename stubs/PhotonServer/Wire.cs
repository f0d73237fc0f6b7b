// Stand-in for the network service's wire format, shared by the server and the client: line-delimited JSON messages and typed values.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PhotonWire
{
    /// <summary>
    /// Values cross as JSON: null, bool and string as themselves, int as a number, and the other types
    /// as a one-key object naming the type: {"f":1.5}, {"b":3}, {"I":[1,2]}, {"S":["a"]}, {"B":"base64"},
    /// {"O":[...]} and {"H":[[key,value],...]} for a hashtable (keys encoded the same way).
    /// </summary>
    internal static class Wire
    {
        public static JToken Encode(object value)
        {
            switch (value)
            {
                case null: return JValue.CreateNull();
                case bool b: return new JValue(b);
                case int i: return new JValue(i);
                case string s: return new JValue(s);
                case float f: return new JObject { ["f"] = f };
                case byte b: return new JObject { ["b"] = b };
                case int[] a: return new JObject { ["I"] = new JArray(a) };
                case string[] a: return new JObject { ["S"] = new JArray(a) };
                case byte[] a: return new JObject { ["B"] = Convert.ToBase64String(a) };
                case object[] a: return new JObject { ["O"] = new JArray(a.Select(Encode)) };
                case IDictionary d:
                    var pairs = new JArray();
                    foreach (DictionaryEntry e in d) pairs.Add(new JArray(Encode(e.Key), Encode(e.Value)));
                    return new JObject { ["H"] = pairs };
                default: throw new NotSupportedException("Value of type " + value.GetType() + " cannot cross the network");
            }
        }

        /// <summary>Decodes a value; hashtables become TTable (the client's Hashtable, or a plain dictionary).</summary>
        public static object Decode<TTable>(JToken token) where TTable : IDictionary, new()
        {
            switch (token.Type)
            {
                case JTokenType.Null: return null;
                case JTokenType.Boolean: return (bool)token;
                case JTokenType.Integer: return (int)token;
                case JTokenType.String: return (string)token;
            }
            var p = ((JObject)token).Properties().Single();
            switch (p.Name)
            {
                case "f": return (float)p.Value;
                case "b": return (byte)p.Value;
                case "I": return p.Value.Select(t => (int)t).ToArray();
                case "S": return p.Value.Select(t => (string)t).ToArray();
                case "B": return Convert.FromBase64String((string)p.Value);
                case "O": return p.Value.Select(Decode<TTable>).ToArray();
                case "H":
                    var table = new TTable();
                    foreach (var pair in p.Value) table[Decode<TTable>(pair[0])] = Decode<TTable>(pair[1]);
                    return table;
                default: throw new NotSupportedException("Unknown wire type " + p.Name);
            }
        }

        /// <summary>The [key, value] pairs of an encoded hashtable (empty for null).</summary>
        public static JArray Pairs(JToken table) => table is JObject o && o["H"] is JArray pairs ? pairs : new JArray();

        public static JObject Table(JArray pairs) => new JObject { ["H"] = pairs };

        /// <summary>An encoded key as a string, so keys can be compared by their type and value.</summary>
        public static string Key(JToken key) => key.ToString(Formatting.None);

        public static void Send(TextWriter writer, JObject message)
        {
            lock (writer)
            {
                writer.WriteLine(message.ToString(Formatting.None));
                writer.Flush();
            }
        }

        /// <summary>Reads the next message; null when the peer closed the connection.</summary>
        public static JObject Read(TextReader reader)
        {
            var line = reader.ReadLine();
            if (line == null) return null;
            // Strings that look like dates stay strings.
            using var json = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(json);
        }
    }
}
