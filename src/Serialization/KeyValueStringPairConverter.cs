/*
 * Json.NET converter that writes a KeyValuePair<string, object> as one property, e.g. {"Mode": 3}
 * instead of {"Key":"Mode","Value":3}; it is write-only, and reading throws.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NORBETRA.Portation.Serialization
{
    public class KeyValueStringPairConverter : JsonConverter
    {
        public override void WriteJson(
            JsonWriter writer,
            object value,
            JsonSerializer serializer)
        {
            var pair = (KeyValuePair<string, object>) value;
            writer.WriteStartObject();
            writer.WritePropertyName(pair.Key);
            writer.WriteValue(pair.Value);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type objectType)
        {
            // Matches only that exact type, so KeyValuePair<string, string> keeps the default
            // form.
            return objectType == typeof(KeyValuePair<string, object>);
        }
    }
}
