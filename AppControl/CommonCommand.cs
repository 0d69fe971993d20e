/*
 * Converts between strings and bytes in a numbered code page, and between data contract objects
 * and JSON text. The JSON helpers pass through UTF-8 bytes in a memory stream.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace AppControl
{
    /// <summary>
    /// Content conversions: JSON by DataContractJsonSerializer, text by code page.
    /// </summary>
    public static class CommonCommand
    {
        public static byte[] ConvertStringToByteArray(string str, CodePage codePage)
        {
            // Encoding.GetEncoding throws for a code page number the runtime does not know.
            return Encoding.GetEncoding((int)codePage).GetBytes(str);
        }

        public static string ConvertByteArrayToString(byte[] bytes, CodePage codePage)
        {
            // A null array decodes to an empty string.
            return Encoding.GetEncoding((int)codePage).GetString(bytes ?? new byte[0]);
        }

        public static string SerializeToJson<T>(T obj)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T DeserializeFromJson<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
