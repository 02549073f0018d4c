// Stand-in for the game's own classes: its save library ES3, keys kept as JSON in a real file per save slot.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

// filePath is the slot name; the data lives in Path.Combine(Application.persistentDataPath, filePath)
// as one JSON object: key -> serialized value.
public static class ES3
{
    public static bool KeyExists(string key, string filePath)
    {
        JsonObject data = Read(filePath);
        return data != null && data.ContainsKey(key);
    }

    public static T Load<T>(string key, string filePath)
    {
        JsonObject data = Read(filePath);
        if (data == null) throw new FileNotFoundException("ES3 file not found", FullPath(filePath));
        if (!data.TryGetPropertyValue(key, out JsonNode node)) throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + filePath + "\"");
        return (T)FromNode(node, typeof(T));
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        JsonObject data = Read(filePath) ?? new JsonObject();
        // The value is stored bare under its key. Real ES3 writes each key as an object with
        // __type and value fields, so files do not carry over between the two.
        data[key] = ToNode(value, typeof(T));
        Write(filePath, data);
    }

    public static void DeleteKey(string key, string filePath)
    {
        JsonObject data = Read(filePath);
        if (data == null || !data.Remove(key)) return;
        Write(filePath, data);
    }

    static string FullPath(string filePath) => Path.Combine(Application.persistentDataPath, filePath);

    static JsonObject Read(string filePath)
    {
        string path = FullPath(filePath);
        if (!File.Exists(path)) return null;
        string text = File.ReadAllText(path);
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text).AsObject();
    }

    static void Write(string filePath, JsonObject data)
    {
        string path = FullPath(filePath);
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    static JsonNode ToNode(object value, Type type)
    {
        if (value == null) return null;
        if (type == typeof(Vector3))
        {
            var v = (Vector3)value;
            return new JsonObject { ["x"] = v.x, ["y"] = v.y, ["z"] = v.z };
        }
        if (type == typeof(Vector3[])) return new JsonArray(((Vector3[])value).Select(v => ToNode(v, typeof(Vector3))).ToArray());
        if (type == typeof(int[])) return new JsonArray(((int[])value).Select(i => (JsonNode)i).ToArray());
        if (type == typeof(string)) return JsonValue.Create((string)value);
        if (type == typeof(bool)) return JsonValue.Create((bool)value);
        if (type == typeof(int)) return JsonValue.Create((int)value);
        // Only these six types are handled, while real ES3 saves most serializable types.
        throw new NotSupportedException("ES3 stand-in cannot save type " + type);
    }

    static object FromNode(JsonNode node, Type type)
    {
        if (node == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type == typeof(Vector3)) return new Vector3(node["x"].GetValue<float>(), node["y"].GetValue<float>(), node["z"].GetValue<float>());
        if (type == typeof(Vector3[])) return node.AsArray().Select(n => (Vector3)FromNode(n, typeof(Vector3))).ToArray();
        if (type == typeof(int[])) return node.AsArray().Select(n => n.GetValue<int>()).ToArray();
        if (type == typeof(string)) return node.GetValue<string>();
        if (type == typeof(bool)) return node.GetValue<bool>();
        if (type == typeof(int)) return node.GetValue<int>();
        throw new NotSupportedException("ES3 stand-in cannot load type " + type);
    }
}
