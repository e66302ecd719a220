using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Game7.Client
{
    /// <summary>
    /// Read-only view of a parsed server reply. The indexers never return null: a missing key, an
    /// index out of range or a value of another kind reads as missing, and each As… then gives its
    /// fallback.
    /// </summary>
    public sealed class JsonValue
    {
        static readonly JsonValue Missing = new JsonValue(default);
        readonly JsonElement _value;

        JsonValue(JsonElement value) { _value = value; }

        /// <summary>Null for null, empty or malformed text.</summary>
        public static JsonValue TryParse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                using (var doc = JsonDocument.Parse(text)) return new JsonValue(doc.RootElement.Clone());
            }
            catch (JsonException) { return null; }
        }

        public JsonValue this[string key] =>
            IsObject && _value.TryGetProperty(key, out var v) ? new JsonValue(v) : Missing;

        public JsonValue this[int index] =>
            index >= 0 && index < Count ? new JsonValue(_value[index]) : Missing;

        public IEnumerable<JsonValue> Items =>
            IsArray ? _value.EnumerateArray().Select(v => new JsonValue(v)) : Enumerable.Empty<JsonValue>();

        public int Count => IsArray ? _value.GetArrayLength() : 0;
        public bool IsArray => _value.ValueKind == JsonValueKind.Array;
        public bool IsObject => _value.ValueKind == JsonValueKind.Object;

        // A fractional number is cut toward zero, as a cast does.
        public int AsInt(int fallback = 0) =>
            _value.ValueKind == JsonValueKind.Number ? (int)_value.GetDouble() : fallback;

        public double AsDouble(double fallback = 0) =>
            _value.ValueKind == JsonValueKind.Number ? _value.GetDouble() : fallback;

        public string AsString(string fallback) =>
            _value.ValueKind == JsonValueKind.String ? _value.GetString() : fallback;

        public bool AsBool(bool fallback) =>
            _value.ValueKind == JsonValueKind.True ? true : _value.ValueKind == JsonValueKind.False ? false : fallback;
    }
}
