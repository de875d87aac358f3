// Stand-in for Easy Save 3, the game's save-file library: key/value pairs per save file name, kept
// in a plain text file under Application.persistentDataPath so a later session loads them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public static class ES3
{
    static string PathOf(string file) => Path.Combine(UnityEngine.Application.persistentDataPath, file);

    static Dictionary<string, string> Read(string file)
    {
        var map = new Dictionary<string, string>();
        var path = PathOf(file);
        if (!File.Exists(path)) return map;
        foreach (var line in File.ReadAllLines(path))
        {
            int tab = line.IndexOf('\t');
            if (tab > 0) map[line.Substring(0, tab)] = Unescape(line.Substring(tab + 1));
        }
        return map;
    }

    // Values may hold any character: backslash, newline and tab are escaped to keep one pair a line.
    static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\t", "\\t");
    static string Unescape(string s)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
            char n = s[++i];
            sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n);
        }
        return sb.ToString();
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

    public static void Save<T>(string key, T value, string filePath)
    {
        var map = Read(filePath);
        map[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(filePath)));
        using (var w = new StreamWriter(PathOf(filePath)))
            foreach (var kv in map) w.WriteLine(kv.Key + "\t" + Escape(kv.Value));
    }
}
