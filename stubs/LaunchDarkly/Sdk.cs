// Stand-in for the LaunchDarkly server SDK (not served by NuGet here): the evaluation context and
// JSON value types that the FeatureFlag part builds, written from its calls.
using System.Collections.Generic;

namespace LaunchDarkly.Sdk
{
    public sealed class ContextKind
    {
        private ContextKind(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static ContextKind Of(string name) => new ContextKind(name);
    }

    public sealed class Context
    {
        internal Context(string key, ContextKind kind, IReadOnlyCollection<string> privateAttributes, IReadOnlyDictionary<string, object> attributes)
        {
            Key = key;
            Kind = kind;
            PrivateAttributes = privateAttributes;
            Attributes = attributes;
        }

        public string Key { get; }

        public ContextKind Kind { get; }

        public IReadOnlyCollection<string> PrivateAttributes { get; }

        public IReadOnlyDictionary<string, object> Attributes { get; }

        public static ContextBuilder Builder(string key) => new ContextBuilder(key);
    }

    public sealed class ContextBuilder
    {
        private readonly string _key;
        private ContextKind _kind = ContextKind.Of("user");
        private readonly List<string> _private = new List<string>();
        private readonly Dictionary<string, object> _attributes = new Dictionary<string, object>();

        internal ContextBuilder(string key)
        {
            _key = key;
        }

        public ContextBuilder Kind(ContextKind kind)
        {
            _kind = kind;
            return this;
        }

        public ContextBuilder Private(params string[] attributeNames)
        {
            _private.AddRange(attributeNames);
            return this;
        }

        public ContextBuilder Set(string name, int value) => SetValue(name, value);

        public ContextBuilder Set(string name, bool value) => SetValue(name, value);

        public ContextBuilder Set(string name, double value) => SetValue(name, value);

        public ContextBuilder Set(string name, string value) => SetValue(name, value);

        private ContextBuilder SetValue(string name, object value)
        {
            _attributes[name] = value;
            return this;
        }

        public Context Build() => new Context(_key, _kind, _private.ToArray(), new Dictionary<string, object>(_attributes));
    }

    /// <summary>
    /// A JSON value: null, or a parsed JSON text.
    /// </summary>
    public struct LdValue
    {
        private readonly string _json;

        private LdValue(string json)
        {
            _json = json;
        }

        public static LdValue Null => default;

        /// <summary>
        /// Only checks that the text parses and keeps it as written. Parsing the text null here
        /// gives a value whose IsNull is false and whose ToJsonString is that text, while the real
        /// LdValue reads as null.
        /// </summary>
        public static LdValue Parse(string json)
        {
            using (System.Text.Json.JsonDocument.Parse(json))
            {
                return new LdValue(json);
            }
        }

        public bool IsNull => _json == null;

        public string ToJsonString() => _json ?? "null";
    }
}
