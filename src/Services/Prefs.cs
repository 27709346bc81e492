/*
 * Keeps all preferences as one in-memory JSON object mirrored to prefs.json. Root reads the file
 * on first use, copying a legacy file across first if none exists; every public getter and setter
 * holds the one lock, and each setter rewrites the whole file. Read and write errors are
 * swallowed: a missing, unreadable or malformed file gives an empty object, and a failed save
 * leaves memory updated but the file unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorviLia.Services
{
    // Preferences live in a plain JSON file under the user's roaming app-data
    // folder, loaded lazily and written back on every change.
    public static class Prefs
    {
        static readonly object Gate = new();
        static JsonObject? _root;

        public static string Dir
        {
            get
            {
                var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                // An empty ApplicationData path falls back to .config under the user profile.
                if (string.IsNullOrEmpty(appData))
                    appData = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".config");
                return System.IO.Path.Combine(appData, "ALLETO");
            }
        }
        static string File => System.IO.Path.Combine(Dir, "prefs.json");

        static JsonObject Root
        {
            get
            {
                // Read once per process; later outside edits to the file are not seen.
                if (_root != null)
                    return _root;
                try
                {
                    if (!System.IO.File.Exists(File))
                        MigrateLegacy();
                    if (System.IO.File.Exists(File))
                        _root = JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject;
                }
                catch
                {
                }
                return _root ?? (_root = new JsonObject());
            }
        }

        // Older builds wrote ~\AppData\Local\ALLETO\prefs.json. Carry it across once,
        // into Roaming.
        static void MigrateLegacy()
        {
            try
            {
                var local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(local)) return;
                var legacy = System.IO.Path.Combine(local, "ALLETO", "prefs.json");
                // Skips the copy when both paths resolve to the same file; Copy without overwrite
                // never replaces an existing file.
                if (!System.IO.File.Exists(legacy) || legacy == File) return;
                System.IO.Directory.CreateDirectory(Dir);
                System.IO.File.Copy(legacy, File, false);
            }
            catch
            {
            }
        }

        static void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Dir);
                // Serializes the whole object, indented, on every call.
                System.IO.File.WriteAllText(File, Root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        }

        public static string? GetString(string key)
        {
            lock (Gate)
                return Root[key]?.GetValue<string>();
        }
        public static int GetInt(string key, int fallback = 0)
        {
            lock (Gate)
                try
                {
                    // Both a missing key and a value of another type give the fallback.
                    return Root[key]?.GetValue<int>() ?? fallback;
                }
                catch
                {
                    return fallback;
                }
        }
        public static List<string> GetStrings(string key)
        {
            lock (Gate)
            {
                var list = new List<string>();
                // Anything but an array gives an empty list; null elements are skipped.
                if (Root[key] is JsonArray arr)
                    foreach (var n in arr)
                        if (n != null)
                            list.Add(n.GetValue<string>());
                return list;
            }
        }
        public static Dictionary<string, string>? GetDict(string key)
        {
            lock (Gate)
            {
                // Unlike GetStrings, a missing or non-object value gives null rather than an empty
                // result.
                if (Root[key] is not JsonObject obj)
                    return null;
                var dict = new Dictionary<string, string>();
                foreach (var (k, v) in obj)
                    if (v != null)
                        dict[k] = v.GetValue<string>();
                return dict;
            }
        }

        public static void Set(string key, string value)
        {
            lock (Gate)
            {
                // Replaces any earlier value under the key, whatever its type.
                Root[key] = value;
                Save();
            }
        }
        public static void Set(string key, int value)
        {
            lock (Gate)
            {
                Root[key] = value;
                Save();
            }
        }
        public static void Set(string key, IEnumerable<string> values)
        {
            lock (Gate)
            {
                var arr = new JsonArray();
                foreach (var v in values)
                    arr.Add(v);
                Root[key] = arr;
                Save();
            }
        }
        public static void Set(string key, IDictionary<string, string> dict)
        {
            lock (Gate)
            {
                var obj = new JsonObject();
                foreach (var (k, v) in dict)
                    obj[k] = v;
                Root[key] = obj;
                Save();
            }
        }
        public static void Remove(string key)
        {
            lock (Gate)
            {
                // Saves even when the key was not present.
                Root.Remove(key);
                Save();
            }
        }
    }
}
