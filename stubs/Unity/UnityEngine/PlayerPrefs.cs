// Stand-in for Unity's UnityEngine.PlayerPrefs (Unity is not on this machine): kept in <data root>/playerprefs.json.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static readonly object s_lock = new object();
        private static Dictionary<string, object> s_values;

        private static string FilePath => Path.Combine(Application.DataRoot, "playerprefs.json");

        public static bool HasKey(string key)
        {
            lock (s_lock)
            {
                return Values.ContainsKey(key);
            }
        }

        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);

        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            lock (s_lock)
            {
                return Values.TryGetValue(key, out object v) && v is float or int ? System.Convert.ToSingle(v) : defaultValue;
            }
        }

        public static void SetString(string key, string value) => Set(key, value ?? "");

        public static void SetInt(string key, int value) => Set(key, value);

        public static void SetFloat(string key, float value) => Set(key, value);

        public static void DeleteKey(string key)
        {
            lock (s_lock)
            {
                Values.Remove(key);
                Write();
            }
        }

        // A new run reads the file again (the data folder may be another one).
        internal static void Reload()
        {
            lock (s_lock)
            {
                s_values = null;
            }
        }

        public static void Save()
        {
            lock (s_lock)
            {
                Write();
            }
        }

        private static T Get<T>(string key, T defaultValue)
        {
            lock (s_lock)
            {
                return Values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
            }
        }

        private static void Set(string key, object value)
        {
            lock (s_lock)
            {
                Values[key] = value;
                // Every SetString, SetInt, SetFloat and DeleteKey rewrites the whole file at once,
                // whereas Unity keeps changes in memory and writes them to disk on Save or when
                // the application quits.
                Write();
            }
        }

        private static Dictionary<string, object> Values
        {
            get
            {
                if (s_values == null)
                {
                    s_values = new Dictionary<string, object>();
                    if (File.Exists(FilePath))
                    {
                        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                        foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                        {
                            s_values[p.Name] = Read(p.Value);
                        }
                    }
                }
                return s_values;
            }
        }

        // Numbers with a fraction or exponent are floats; other numbers are ints.
        private static object Read(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Number)
            {
                return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
            }
            string raw = e.GetRawText();
            return raw.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? (object)e.GetSingle() : e.GetInt32();
        }

        private static void Write()
        {
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                foreach (KeyValuePair<string, object> kv in Values)
                {
                    w.WritePropertyName(kv.Key);
                    switch (kv.Value)
                    {
                        case int i:
                            w.WriteNumberValue(i);
                            break;
                        case float f:
                            if (!float.IsFinite(f))
                            {
                                w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
                                break;
                            }
                            string text = f.ToString("R", CultureInfo.InvariantCulture);
                            w.WriteRawValue(text.IndexOfAny(new[] { '.', 'E' }) >= 0 ? text : text + ".0");
                            break;
                        default:
                            w.WriteStringValue((string)kv.Value);
                            break;
                    }
                }
                w.WriteEndObject();
            }
            File.WriteAllBytes(FilePath, stream.ToArray());
        }
    }
}
