// Stand-in for the Unity engine, written from the game's calls: the engine's field rules (public or
// [SerializeField] fields of serializable types; no properties, dictionaries or Nullable<T>), used
// when a hierarchy is cloned and by JsonUtility, which hands the text work on to System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    internal static class FieldRules
    {
        private const int MaxDepth = 10;
        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        public static FieldInfo[] SerializedFields(Type type)
        {
            if (_fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(ScriptableObject); t = t.BaseType)
                chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializable(f.FieldType))
                        list.Add(f);
            return _fields[type] = list.ToArray();
        }

        public static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !IsCollection(t.GetElementType()) && IsSerializable(t.GetElementType());
            if (IsList(t)) { Type e = t.GetGenericArguments()[0]; return !IsCollection(e) && IsSerializable(e); }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) return false;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsPointer) return false;
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IDictionary).IsAssignableFrom(t);
        }

        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        private static bool IsCollection(Type t) => t.IsArray || IsList(t);

        /// <summary>Copies serialized fields; references into the cloned hierarchy follow the map.</summary>
        public static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType()))
                f.SetValue(to, CopyValue(f.GetValue(from), f.FieldType, map, depth));
        }

        private static object CopyValue(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (type.IsPrimitive || type.IsEnum || value is string || type.IsValueType) return value;
            if (depth >= MaxDepth) return null;
            if (value is Array array)
            {
                Type e = type.GetElementType();
                Array copy = Array.CreateInstance(e, array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), e, map, depth + 1), i);
                return copy;
            }
            if (IsList(type))
            {
                Type e = type.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) copy.Add(CopyValue(item, e, map, depth + 1));
                return copy;
            }
            object clone = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, clone, map, depth + 1);
            return clone;
        }

        // ---------------- JSON ----------------

        public static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in SerializedFields(obj.GetType()))
            {
                // Fields holding engine objects are left out of the JSON, unlike Unity, which
                // writes them as instance IDs; ReadObject below skips them in the same way.
                if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType, depth);
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { w.WriteRawValue(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { w.WriteRawValue(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(char)) { w.WriteNumberValue((char)v); return; }
            if (t.IsPrimitive) { w.WriteRawValue(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (t.IsArray || IsList(t))
            {
                Type e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) foreach (object item in (IEnumerable)v) WriteValue(w, item, e, depth + 1);
                w.WriteEndArray();
                return;
            }
            if (depth >= MaxDepth) { w.WriteStartObject(); w.WriteEndObject(); return; }
            WriteObject(w, v ?? Activator.CreateInstance(t, true), depth + 1);
        }

        public static void ReadObject(JsonElement e, object target, int depth)
        {
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                if (e.TryGetProperty(f.Name, out JsonElement value))
                    f.SetValue(target, ReadValue(value, f.FieldType, f.GetValue(target), depth));
            }
        }

        private static object ReadValue(JsonElement e, Type t, object existing, int depth)
        {
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Null ? null : e.GetRawText();
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
            if (t.IsEnum) return Enum.ToObject(t, e.ValueKind == JsonValueKind.Number ? e.GetInt64() : 0L);
            if (t.IsPrimitive) return e.ValueKind == JsonValueKind.Number ? Convert.ChangeType(e.GetDouble(), t, CultureInfo.InvariantCulture) : Activator.CreateInstance(t);
            if (t.IsArray || IsList(t))
            {
                Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = new List<object>();
                if (e.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement item in e.EnumerateArray()) items.Add(ReadValue(item, et, null, depth + 1));
                if (t.IsArray)
                {
                    Array arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in items) list.Add(item);
                return list;
            }
            object target = existing ?? Activator.CreateInstance(t, true);
            if (e.ValueKind == JsonValueKind.Object && depth < MaxDepth) ReadObject(e, target, depth + 1);
            return target;
        }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                FieldRules.WriteObject(w, obj, 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                // Any T is built with its constructor here, engine object types included, whereas
                // Unity throws for MonoBehaviour and ScriptableObject types and leaves them to
                // FromJsonOverwrite.
                object target = Activator.CreateInstance(typeof(T), true);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    FieldRules.ReadObject(doc.RootElement, target, 0);
                return (T)target;
            }
        }
    }
}
