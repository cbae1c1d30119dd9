// Stands in for the game's attribute trees and JSON wrapper (Vintagestory.API.Datastructures):
// typed values in a tree with defaults, sub-trees, change listeners, and JsonObject over Newtonsoft.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute
    {
        object GetValue();
        IAttribute Clone();
    }

    /// A single typed value in a tree.
    public class ScalarAttribute<T> : IAttribute
    {
        public T value;
        public ScalarAttribute(T value) { this.value = value; }
        public object GetValue() => value;
        public IAttribute Clone() => new ScalarAttribute<T>(value);
        public override string ToString() => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        int Count { get; }
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        bool GetBool(string key, bool defaultValue = false);
        int GetInt(string key, int defaultValue = 0);
        long GetLong(string key, long defaultValue = 0);
        float GetFloat(string key, float defaultValue = 0);
        double GetDouble(string key, double defaultValue = 0);
        string GetString(string key, string defaultValue = null);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
        void SetBool(string key, bool value);
        void SetInt(string key, int value);
        void SetLong(string key, long value);
        void SetFloat(string key, float value);
        void SetDouble(string key, double value);
        void SetString(string key, string value);
    }

    public class TreeAttribute : ITreeAttribute
    {
        protected readonly Dictionary<string, IAttribute> attributes = new();

        public virtual IAttribute this[string key]
        {
            get => attributes.TryGetValue(key, out var value) ? value : null;
            set { attributes[key] = value; OnModified(key); }
        }

        public int Count => attributes.Count;
        public object GetValue() => this;
        public bool HasAttribute(string key) => attributes.ContainsKey(key);
        public void RemoveAttribute(string key) { if (attributes.Remove(key)) OnModified(key); }

        /// Called after a key of this tree changed.
        protected virtual void OnModified(string key) { }

        T Get<T>(string key, T defaultValue)
        {
            object value = this[key]?.GetValue();
            if (value is T typed) return typed;
            // Numbers convert between their types, as a number read as another type would.
            if (value is IConvertible && value is not string && typeof(T) != typeof(string))
                return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            return defaultValue;
        }

        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public long GetLong(string key, long defaultValue = 0) => Get(key, defaultValue);
        public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public double GetDouble(string key, double defaultValue = 0) => Get(key, defaultValue);
        public string GetString(string key, string defaultValue = null) => this[key]?.GetValue() as string ?? defaultValue;
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;

        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (GetTreeAttribute(key) is { } tree) return tree;
            var added = new TreeAttribute();
            this[key] = added;
            return added;
        }

        public void SetBool(string key, bool value) => this[key] = new ScalarAttribute<bool>(value);
        public void SetInt(string key, int value) => this[key] = new ScalarAttribute<int>(value);
        public void SetLong(string key, long value) => this[key] = new ScalarAttribute<long>(value);
        public void SetFloat(string key, float value) => this[key] = new ScalarAttribute<float>(value);
        public void SetDouble(string key, double value) => this[key] = new ScalarAttribute<double>(value);
        public void SetString(string key, string value) => this[key] = new ScalarAttribute<string>(value);

        public virtual IAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (var (key, value) in attributes) copy.attributes[key] = value?.Clone();
            return copy;
        }

        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// A tree whose changes are watched: a set of a key, or MarkPathDirty of a path, calls the
    /// listeners registered for that path.
    public class SyncedTreeAttribute : TreeAttribute
    {
        readonly Dictionary<string, List<Action>> listeners = new();

        public void RegisterModifiedListener(string path, Action listener)
        {
            if (!listeners.TryGetValue(path, out var list)) listeners[path] = list = new List<Action>();
            list.Add(listener);
        }

        public void MarkPathDirty(string path) => OnModified(path);

        /// <summary>
        /// Runs only the listeners registered under exactly that key and keeps no dirty state,
        /// whereas the game also flags a changed watched-attribute path so it is sent to clients;
        /// this stub sends nothing.
        /// </summary>
        protected override void OnModified(string key)
        {
            if (listeners.TryGetValue(key, out var list))
                foreach (var listener in list.ToArray()) listener();
        }

        public override IAttribute Clone()
        {
            var copy = new SyncedTreeAttribute();
            foreach (var (key, value) in attributes) copy.attributes[key] = value?.Clone();
            return copy;
        }
    }

    /// Read access to a JSON value; a missing value reads as the given default.
    public class JsonObject
    {
        readonly JToken token;

        public JsonObject(JToken token) { this.token = token; }

        public JToken Token => token;
        public bool Exists => token != null && token.Type != JTokenType.Null;

        public JsonObject this[string key] => new(token is JObject obj ? obj[key] : null);

        public static JsonObject FromJson(string json) => new(JToken.Parse(json));

        public string AsString(string defaultValue = null) => Exists && token is JValue ? token.ToString() : defaultValue;
        public bool AsBool(bool defaultValue = false) => Exists && token.Type == JTokenType.Boolean ? (bool)token : defaultValue;
        public int AsInt(int defaultValue = 0) => IsNumber ? (int)token : defaultValue;
        public float AsFloat(float defaultValue = 0) => IsNumber ? (float)token : defaultValue;
        public double AsDouble(double defaultValue = 0) => IsNumber ? (double)token : defaultValue;

        bool IsNumber => token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float);

        public JsonObject[] AsArray() => token is JArray array ? array.Select(t => new JsonObject(t)).ToArray() : null;

        public T AsObject<T>(T defaultValue = default) => Exists ? token.ToObject<T>() : defaultValue;

        public override string ToString() => token?.ToString(Formatting.None);
    }
}
