/*
 * Converts objects to and from XML text with XmlSerializer, treating null or blank input as no
 * value.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace LanlaTor.AppShared.Classes
{
    public class XmlHelper
    {
        /// <summary>
        /// Serializes with the object's runtime type, so a subclass passed as a base type keeps its
        /// own members; a null object gives null.
        /// </summary>
        public static string Serialize(object obj)
        {
            if (obj == null)
                return null;
            using (StringWriter writer = new StringWriter())
            {
                XmlSerializer serializer = new XmlSerializer(obj.GetType());
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Returns default(T) for null, empty or whitespace-only text; otherwise the text must be a
        /// document XmlSerializer can map to T, or Deserialize throws InvalidOperationException.
        /// </summary>
        public static T Deserialize<T>(string xmlString)
        {
            if (string.IsNullOrWhiteSpace(xmlString))
            {
                return default(T);
            }
            using (StringReader reader = new StringReader(xmlString))
            {
                // With DTDs prohibited and no resolver, a document containing a DOCTYPE throws
                // instead of having entities expanded or outside resources fetched.
                XmlReaderSettings settings = new XmlReaderSettings()
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };
                using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    return (T)serializer.Deserialize(xmlReader);
                }
            }
        }
    }
}
