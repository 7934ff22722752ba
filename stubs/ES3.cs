// Stand-in for Easy Save 3 (ES3), the game's save library: each save file is a JSON object of keys,
// kept on disk under Application.persistentDataPath.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

public static class ES3
{
    static string PathOf(string filePath) => Path.Combine(Application.persistentDataPath, filePath);

    static JsonObject Read(string filePath)
    {
        string path = PathOf(filePath);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
    }

    static void Write(string filePath, JsonObject keys) => File.WriteAllText(PathOf(filePath), keys.ToJsonString());

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static T Load<T>(string key, string filePath, T defaultValue)
        => Read(filePath).TryGetPropertyValue(key, out JsonNode value) ? value.Deserialize<T>() : defaultValue;

    public static void Save<T>(string key, T value, string filePath)
    {
        JsonObject keys = Read(filePath);
        // Stores the bare JSON value under the key, whereas Easy Save 3 stores each key as an
        // object that holds its type and its value.
        keys[key] = JsonSerializer.SerializeToNode(value);
        Write(filePath, keys);
    }

    public static void DeleteKey(string key, string filePath)
    {
        JsonObject keys = Read(filePath);
        if (keys.Remove(key)) Write(filePath, keys);
    }
}
