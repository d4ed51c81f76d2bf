using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using valtaLio.DB;

namespace valtaLio
{
    public static class QuasalorPublicUtils
    {
        public static string SerializeObjectToXmlString(object _object)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(_object.GetType()).Serialize(writer, _object);
                return writer.ToString();
            }
        }

        /// <summary>
        /// _defaultNamespace is the XML namespace of the elements, "" for none (as
        /// SerializeObjectToXmlString writes them).
        /// </summary>
        public static T DeserializeXmlStringToObject<T>(string _xml, string _defaultNamespace)
        {
            using (StringReader reader = new StringReader(_xml))
            {
                return (T)new XmlSerializer(typeof(T), _defaultNamespace).Deserialize(reader);
            }
        }

        /// <summary>
        /// The list as XML, each entry a "db" element, encrypted with QuasalorStrCoder.
        /// </summary>
        public static string EncryptDBs(List<QuasalorDBConnectionInfo> _dbs, string _key)
        {
            return QuasalorStrCoder.strEncryptPublic(SerializeObjectToXmlString(_dbs), _key);
        }

        /// <summary>
        /// The list that EncryptDBs encrypted with the same key; _defaultNamespace as in
        /// DeserializeXmlStringToObject.
        /// </summary>
        public static List<QuasalorDBConnectionInfo> DecryptDBs(string _text, string _key, string _defaultNamespace)
        {
            return DeserializeXmlStringToObject<List<QuasalorDBConnectionInfo>>(QuasalorStrCoder.strDecryptPublic(_text, _key), _defaultNamespace);
        }
    }
}
