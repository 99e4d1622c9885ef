using System;
using Newtonsoft.Json;

namespace VRC.PackageManagement.Core.Types.Deserializer
{
    /// <summary>
    /// Reads a value declared as TInterface as a TConcrete, so package listings can be read back.
    /// </summary>
    public class ConcreteTypeConverter<TInterface, TConcrete> : JsonConverter where TConcrete : TInterface
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TInterface);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return reader.TokenType == JsonToken.Null ? null : serializer.Deserialize<TConcrete>(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
