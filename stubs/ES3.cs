// Stand-in for Easy Save 3 (ES3): keys saved as JSON, one file per file name under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class ES3
{
    public const string DefaultFile = "SaveFile.es3";

    private static string PathOf(string filePath) => Path.Combine(UnityEngine.Application.persistentDataPath, filePath ?? DefaultFile);

    private static JObject Read(string filePath)
    {
        string p = PathOf(filePath);
        return File.Exists(p) ? JObject.Parse(File.ReadAllText(p)) : new JObject();
    }

    private static void Write(string filePath, JObject o)
    {
        string p = PathOf(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, o.ToString(Formatting.None));
    }

    public static void Save<T>(string key, T value, string filePath = DefaultFile)
    {
        var o = Read(filePath);
        o[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        Write(filePath, o);
    }

    public static T Load<T>(string key, string filePath = DefaultFile)
    {
        var o = Read(filePath);
        // Here a missing file reads as an empty object, so the result is KeyNotFoundException.
        // Easy Save 3 throws FileNotFoundException when the file is missing.
        if (!o.TryGetValue(key, out var t)) throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + filePath + "\"");
        return t.ToObject<T>();
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        var o = Read(filePath);
        return o.TryGetValue(key, out var t) ? t.ToObject<T>() : defaultValue;
    }

    public static bool KeyExists(string key, string filePath = DefaultFile) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath = DefaultFile)
    {
        var o = Read(filePath);
        if (o.Remove(key)) Write(filePath, o);
    }

    public static void DeleteFile(string filePath = DefaultFile) => File.Delete(PathOf(filePath));
}
