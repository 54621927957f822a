/*
 * Reads and writes objects as UTF-8 JSON on streams with full type names embedded, so derived
 * types survive the round trip, and resolves those names against assemblies already loaded in the
 * app domain.
 */
#nullable enable
using System;
using System.IO;
using Newtonsoft.Json;
using System.Text;
using System.Linq;
using Newtonsoft.Json.Serialization;

namespace Silverlight_renroto.Core.Impl.Extensions
{
    public static class JsonSerializerStreamExtensions
    {

        public static T? ReadFromJson<T>(this Stream stream)
        {
            if (stream == null)
                return default(T);

            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                Error = (s, e) =>
                {
                    // Every deserialization error is marked handled, so bad members are skipped
                    // and the call returns what it could read instead of throwing.
                    e.ErrorContext.Handled = true;
                }
            });

            serializer.TypeNameHandling = TypeNameHandling.All;
            serializer.Binder = new CustomSerializationBinder();

            // Disposing the reader also closes the given stream; a byte order mark overrides the
            // UTF-8 default.
            using (var textReader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8, true)))
                return serializer.Deserialize<T>(textReader);
        }

        public static void WriteAsJson(this Stream stream, object value)
        {
			var serializer = new JsonSerializer();
            serializer.TypeNameHandling = TypeNameHandling.All;
            using (var writer = new JsonTextWriter(new StreamWriter(stream, Encoding.UTF8)))
            {
                serializer.Serialize(writer, value);
                writer.Flush();
                // Truncating at the write position drops leftover bytes when shorter JSON
                // overwrites longer content; the stream must be seekable and is closed on
                // disposal.
                stream.SetLength(stream.Position);
            }
        }
    }

    public class CustomSerializationBinder : DefaultSerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
#nullable disable
            // The comma keeps a name like Foo from matching Foo.Core; GetType with false returns
            // null instead of throwing, which leads to the base fallback.
            var type = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.FullName.StartsWith(assemblyName + ","))?.GetType(typeName, false);

            if(type != null)
                return type;

            return base.BindToType(assemblyName, typeName);
#nullable restore
        }
    }
}
