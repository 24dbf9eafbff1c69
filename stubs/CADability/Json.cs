/*
 * Stand-in for CADability's JSON serialization, written from the calls of ExtendedEntityData: an
 * object hands its properties to an IJsonWriteData and takes them back from an IJsonReadData.
 * JsonSerialize writes those properties as JSON text and reads them back untyped, as CADability's
 * reader does: numbers come back as double, arrays as List<object>, strings as string. A point or
 * vector is written as its three coordinates, and a byte array as a list of numbers, so
 * [1, 2, 3] is what a reader sees of new GeoPoint(1, 2, 3).
 */
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace CADability
{
    /// <summary>An object that writes its state as named properties and reads it back.</summary>
    public interface IJsonSerialize
    {
        void GetObjectData(IJsonWriteData data);
        void SetObjectData(IJsonReadData data);
    }

    /// <summary>Takes the named properties of an object being written.</summary>
    public interface IJsonWriteData
    {
        void AddProperty(string name, object value);
    }

    /// <summary>Gives back the named properties of an object being read, untyped.</summary>
    public interface IJsonReadData
    {
        string GetStringProperty(string name);
        T GetProperty<T>(string name);
    }

    /// <summary>Writes an IJsonSerialize object to JSON text and reads it back.</summary>
    public static class JsonSerialize
    {
        /// <summary>The object's properties as one JSON object.</summary>
        public static string ToJson(IJsonSerialize obj)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                WriteValue(writer, obj);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>A new T with the properties of the JSON object set through SetObjectData.</summary>
        public static T FromJson<T>(string json) where T : IJsonSerialize, new()
        {
            using var document = JsonDocument.Parse(json);
            var obj = new T();
            obj.SetObjectData(new ReadData((Dictionary<string, object>)Untyped(document.RootElement)));
            return obj;
        }

        private sealed class WriteData : IJsonWriteData
        {
            public readonly List<(string Name, object Value)> Properties = new();
            public void AddProperty(string name, object value) => Properties.Add((name, value));
        }

        private sealed class ReadData : IJsonReadData
        {
            private readonly Dictionary<string, object> properties;
            public ReadData(Dictionary<string, object> properties) => this.properties = properties;
            public string GetStringProperty(string name) => properties.TryGetValue(name, out var v) ? v as string : null;
            public T GetProperty<T>(string name) => properties.TryGetValue(name, out var v) ? (T)v : default;
        }

        private static void WriteValue(Utf8JsonWriter writer, object value)
        {
            switch (value)
            {
                case null: writer.WriteNullValue(); break;
                case string s: writer.WriteStringValue(s); break;
                case char c: writer.WriteStringValue(c.ToString()); break;
                case bool b: writer.WriteBooleanValue(b); break;
                case GeoPoint p: WriteValue(writer, new[] { p.x, p.y, p.z }); break;
                case GeoVector v: WriteValue(writer, new[] { v.x, v.y, v.z }); break;
                case IJsonSerialize serializable:
                    var data = new WriteData();
                    serializable.GetObjectData(data);
                    writer.WriteStartObject();
                    foreach (var (name, property) in data.Properties)
                    {
                        writer.WritePropertyName(name);
                        WriteValue(writer, property);
                    }
                    writer.WriteEndObject();
                    break;
                case IEnumerable list:
                    writer.WriteStartArray();
                    foreach (var item in list) WriteValue(writer, item);
                    writer.WriteEndArray();
                    break;
                case IConvertible number:
                    writer.WriteNumberValue(number.ToDouble(CultureInfo.InvariantCulture));
                    break;
                default: throw new NotSupportedException("cannot write " + value.GetType().Name + " as JSON");
            }
        }

        private static object Untyped(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => Untyped(p.Value)),
            JsonValueKind.Array => e.EnumerateArray().Select(Untyped).ToList(),
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }
}
