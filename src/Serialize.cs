/*
 * Converts an object to an XML string and back with XmlSerializer. Writing uses the value's
 * runtime type, and reading uses the requested type T.
 */
using System.IO;
using System.Xml.Serialization;

namespace Plugin.Common
{
    public static class Serialize
    {
        public static string XmlSerializeToString(object value)
        {
            XmlSerializer serializer = new XmlSerializer(value.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T XmlDeserializeFromString<T>(string text)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(text))
            {
                // Deserialize throws InvalidOperationException when the text is not valid XML for
                // T.
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
