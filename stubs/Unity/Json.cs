// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// JsonUtility: public and [SerializeField] fields of [Serializable] types, lists, arrays, primitives, strings, enums.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        // The fields Unity serializes (also what Instantiate copies for plug-in components).
        internal static bool IsSerializedField(FieldInfo f)
            => !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !NotSerialized(f)
               && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        internal static bool NotSerialized(FieldInfo f) => f.IsDefined(typeof(NonSerializedAttribute), false);
        internal static bool SerializableType(Type t) => t.IsDefined(typeof(SerializableAttribute), false);
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        // Field types Unity serializes; Instantiate also copies references to engine objects (allowObjects).
        internal static bool Supported(Type t, bool allowObjects = false)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return allowObjects;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && !IsList(t.GetElementType()) && Supported(t.GetElementType(), allowObjects);
            if (IsList(t)) { Type e = t.GetGenericArguments()[0]; return !e.IsArray && !IsList(e) && Supported(e, allowObjects); }
            if (allowObjects && t.IsValueType) return true;
            if (t.IsGenericType && !t.IsValueType) return false;
            return SerializableType(t) && !t.IsAbstract && !t.IsInterface;
        }
        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerializedField(f) && Supported(f.FieldType)) yield return f;
        }
        static object NewInstance(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            return t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---------- write ----------
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj, 0);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            if (depth <= MaxDepth)
                foreach (FieldInfo f in Fields(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.FieldType, f.GetValue(obj), depth + 1);
                }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, Type t, object v, int depth)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v)); return; }
            if (t == typeof(float)) { float f = (float)v; w.WriteNumberValue(float.IsFinite(f) ? f : 0f); return; }
            if (t == typeof(double)) { double d = (double)v; w.WriteNumberValue(double.IsFinite(d) ? d : 0d); return; }
            if (t == typeof(decimal)) { w.WriteNumberValue((decimal)v); return; }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)v); return; }
            if (t == typeof(char)) { w.WriteNumberValue((char)v); return; }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(v)); return; }
            if (t.IsArray || IsList(t))
            {
                Type e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) foreach (object item in (IEnumerable)v) WriteValue(w, e, item, depth);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, v ?? NewInstance(t), depth);
        }

        // ---------- read ----------
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            // Any type is instantiated and filled here, including types derived from Object.
            // Unity's FromJson instead throws an exception for MonoBehaviour and ScriptableObject
            // types.
            object obj = NewInstance(type);
            Overwrite(json, ref obj);
            return obj;
        }
        static void Overwrite(string json, ref object obj)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadInto(doc.RootElement, obj, 0);
            }
        }

        static void ReadInto(JsonElement el, object obj, int depth)
        {
            if (depth > MaxDepth) return;
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                if (!el.TryGetProperty(f.Name, out JsonElement v)) continue;
                if (TryRead(v, f.FieldType, f.GetValue(obj), depth + 1, out object value)) f.SetValue(obj, value);
            }
        }

        static bool TryRead(JsonElement v, Type t, object existing, int depth, out object value)
        {
            value = null;
            switch (v.ValueKind)
            {
                case JsonValueKind.String:
                    if (t == typeof(string)) { value = v.GetString(); return true; }
                    if (t.IsEnum) { try { value = Enum.Parse(t, v.GetString(), true); return true; } catch (ArgumentException) { return false; } }
                    return false;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (t == typeof(bool)) { value = v.GetBoolean(); return true; }
                    return false;
                case JsonValueKind.Number:
                    if (t == typeof(string)) { value = v.GetRawText(); return true; }
                    if (t == typeof(bool)) { value = v.GetDouble() != 0; return true; }
                    if (t.IsEnum) { value = Enum.ToObject(t, v.TryGetInt64(out long l) ? l : (long)v.GetDouble()); return true; }
                    if (t == typeof(float)) { value = (float)v.GetDouble(); return true; }
                    if (t == typeof(double)) { value = v.GetDouble(); return true; }
                    if (t == typeof(decimal)) { value = v.GetDecimal(); return true; }
                    if (t == typeof(ulong)) { value = v.TryGetUInt64(out ulong u) ? u : (ulong)v.GetDouble(); return true; }
                    if (t.IsPrimitive)
                    {
                        try { value = Convert.ChangeType(v.TryGetInt64(out long n) ? n : (long)v.GetDouble(), t); return true; }
                        catch (OverflowException) { return false; }
                    }
                    return false;
                case JsonValueKind.Array:
                    if (t.IsArray)
                    {
                        Type e = t.GetElementType();
                        var items = new List<object>();
                        foreach (JsonElement item in v.EnumerateArray()) items.Add(TryRead(item, e, null, depth, out object x) ? x : Default(e));
                        Array arr = Array.CreateInstance(e, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        value = arr;
                        return true;
                    }
                    if (IsList(t))
                    {
                        Type e = t.GetGenericArguments()[0];
                        var list = (IList)Activator.CreateInstance(t);
                        foreach (JsonElement item in v.EnumerateArray()) list.Add(TryRead(item, e, null, depth, out object x) ? x : Default(e));
                        value = list;
                        return true;
                    }
                    return false;
                case JsonValueKind.Object:
                    if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t.IsArray || IsList(t)) return false;
                    object target = existing ?? NewInstance(t);
                    ReadInto(v, target, depth);
                    value = target;
                    return true;
                default:
                    return false;
            }
        }
        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : null;
    }
}
