// Stand-in for Android's Android.Preferences and the Android.Content shared-preferences interfaces
// (the Android host is not available here). The default preferences persist to
// <LocalApplicationData>/jalnevo/shared_prefs.json, as Android keeps them in the app's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Android.Content;

namespace Android.Content
{
    public interface ISharedPreferences : IDisposable
    {
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor : IDisposable
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        void Apply();
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => new FileSharedPreferences();

        class FileSharedPreferences : Java.Lang.Object, ISharedPreferences
        {
            static readonly object s_lock = new object();

            static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jalnevo", "shared_prefs.json");

            internal static JsonObject Load()
            {
                lock (s_lock)
                    return File.Exists(FilePath) ? (JsonObject)JsonNode.Parse(File.ReadAllText(FilePath)) : new JsonObject();
            }

            internal static void Save(Action<JsonObject> change)
            {
                lock (s_lock)
                {
                    var values = Load();
                    change(values);
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllText(FilePath, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
            }

            /// <summary>
            /// Each read loads the whole file again; Android keeps the values in memory after the
            /// first load, so a file changed outside the app shows up here at once.
            /// </summary>
            static T Get<T>(string key, T defValue)
            {
                var node = Load()[key];
                return node == null ? defValue : node.GetValue<T>();
            }

            public string GetString(string key, string defValue) => Get(key, defValue);
            public int GetInt(string key, int defValue) => Get(key, defValue);
            public long GetLong(string key, long defValue) => Get(key, defValue);
            public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
            public ISharedPreferencesEditor Edit() => new Editor();
        }

        class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly Dictionary<string, JsonNode> m_changes = new Dictionary<string, JsonNode>();

            ISharedPreferencesEditor Put(string key, JsonNode value)
            {
                m_changes[key] = value;
                return this;
            }

            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);

            /// <summary>
            /// Apply writes the file synchronously, under the lock, before returning; Android
            /// updates memory at once and writes to disk in the background.
            /// </summary>
            public void Apply()
            {
                FileSharedPreferences.Save(values =>
                {
                    foreach (var c in m_changes)
                    {
                        if (c.Value == null)
                            values.Remove(c.Key);
                        else
                            values[c.Key] = c.Value.DeepClone();
                    }
                });
            }
        }
    }
}
