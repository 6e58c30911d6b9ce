using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ElraTro.Licensing
{
    /// <summary>
    /// The JSON of every licence-server message and of the licence file, written and read by the
    /// data-contract serializer, so member names come from [DataMember] and [OnDeserializing]
    /// callbacks run. Dates are ISO 8601; dictionaries are plain JSON objects.
    /// </summary>
    public static class LicenseJson
    {
        private static readonly DataContractJsonSerializerSettings Settings = new DataContractJsonSerializerSettings
        {
            DateTimeFormat = new DateTimeFormat("yyyy-MM-ddTHH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture) { DateTimeStyles = DateTimeStyles.RoundtripKind },
            UseSimpleDictionaryFormat = true,
        };

        /// <summary>The value's own runtime type is written, so a body passed as object keeps its members.</summary>
        public static string Serialize(object value, bool indented = true) => Encoding.UTF8.GetString(Write(value, indented));

        /// <summary>The exact bytes a signature covers.</summary>
        public static byte[] SerializeToUtf8(object value) => Write(value, false);

        public static T Deserialize<T>(string json) => Deserialize<T>(Encoding.UTF8.GetBytes(json));

        public static T Deserialize<T>(byte[] utf8)
        {
            using var stream = new MemoryStream(utf8);
            return (T)new DataContractJsonSerializer(typeof(T), Settings).ReadObject(stream);
        }

        private static byte[] Write(object value, bool indented)
        {
            using var stream = new MemoryStream();
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, new UTF8Encoding(false), false, indented))
            {
                new DataContractJsonSerializer(value.GetType(), Settings).WriteObject(writer, value);
            }
            return stream.ToArray();
        }
    }
}
