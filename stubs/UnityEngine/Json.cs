// A plain stand-in for Unity: JsonUtility with Unity's rules (through Newtonsoft.Json) and PlayerPrefs kept in a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>Public fields only, of [Serializable] types, arrays and List&lt;T&gt;; no properties, no dictionaries.
    /// Like Unity it writes "" for a null string, [] for a null list and a blank object for a null one;
    /// fields missing from the JSON keep their defaults.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, _settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, _settings);

        static bool Serializable(Type t, bool element = false)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (t.IsArray) return !element && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), true);
            if (t.IsGenericType) return !element && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0], true);
            return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }

        sealed class FieldsOnly : DefaultContractResolver
        {
            /// <summary>
            /// Only public fields are taken here; Unity's JsonUtility also writes and reads private
            /// fields marked [SerializeField], which this stub skips.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type t) =>
                t.GetFields(BindingFlags.Instance | BindingFlags.Public)
                 .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Serializable(f.FieldType))
                 .Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization ms)
            {
                var p = base.CreateProperty(member, ms);
                p.Readable = p.Writable = true;
                p.ValueProvider = new NoNulls(p.ValueProvider, ((FieldInfo)member).FieldType, member.DeclaringType);
                return p;
            }
        }

        sealed class NoNulls : IValueProvider
        {
            readonly IValueProvider _inner;
            readonly Type _type, _owner;
            public NoNulls(IValueProvider inner, Type type, Type owner) { _inner = inner; _type = type; _owner = owner; }
            public void SetValue(object target, object value) => _inner.SetValue(target, value);
            public object GetValue(object target)
            {
                object v = _inner.GetValue(target);
                if (v != null) return v;
                if (_type == typeof(string)) return "";
                if (_type.IsArray) return Array.CreateInstance(_type.GetElementType(), 0);
                if (_type != _owner && _type.GetConstructor(Type.EmptyTypes) != null) return Activator.CreateInstance(_type);
                return null;
            }
        }
    }

    /// <summary>Kept as JSON in PlayerPrefs.json in Application.persistentDataPath, saved on each Set;
    /// read again when that folder changes.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> _prefs;
        static string _file;

        static Dictionary<string, object> Prefs
        {
            get
            {
                // Prefs live in one JSON file under Application.DataPath, not in the per-platform
                // store Unity uses; if that path changes, the next read loads the other file's
                // values.
                string f = Path.Combine(Application.DataPath, "PlayerPrefs.json");
                if (_prefs == null || f != _file)
                {
                    _file = f;
                    _prefs = File.Exists(f) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(f)) : new Dictionary<string, object>();
                }
                return _prefs;
            }
        }

        /// <summary>
        /// Every Set rewrites the whole file at once, unlike Unity, which keeps changes in memory
        /// until PlayerPrefs.Save is called or the application quits.
        /// </summary>
        static void Set(string key, object value)
        {
            Prefs[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, JsonConvert.SerializeObject(_prefs, Formatting.Indented));
        }

        public static int GetInt(string key, int defaultValue) => Prefs.TryGetValue(key, out var v) && v is long l ? (int)l : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Prefs.TryGetValue(key, out var v) && v is double d ? (float)d : defaultValue;
        public static string GetString(string key, string defaultValue) => Prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Prefs.ContainsKey(key);
        public static void SetInt(string key, int value) => Set(key, (long)value);
        public static void SetFloat(string key, float value) => Set(key, (double)value);
        public static void SetString(string key, string value) => Set(key, value);
    }
}
