using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace VELVARIA.Crypt
{
    /// <summary>
    /// A key found on a token: the token it lies on and the key's id and label.
    /// </summary>
    [Serializable]
    public class CryptKey
    {
        public string ProviderName { get; set; }
        public int SlotId { get; set; }
        public string TokenSerialNumber { get; set; }
        public string KeyId { get; set; }
        public string KeyLabel { get; set; }
    }

    /// <summary>
    /// The list of token keys as it travels between the token service and the wrapper: XML
    /// text, sent as UTF-16 bytes.
    /// </summary>
    [Serializable]
    [XmlRoot("CryptKeys")]
    public class CryptKeys
    {
        [XmlElement("CryptKey")]
        public List<CryptKey> CryptKey { get; set; } = new List<CryptKey>();

        public string Serialize()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(CryptKeys)).Serialize(writer, this);
                return writer.ToString();
            }
        }

        public static CryptKeys Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (CryptKeys)new XmlSerializer(typeof(CryptKeys)).Deserialize(reader);
            }
        }
    }

    public static class CryptHelpers
    {
        private static readonly Random _Random = new Random();

        /// <summary>
        /// Drops whatever precedes the first '&lt;' (a byte-order mark read back as a character,
        /// stray bytes), which the XML reader rejects.
        /// </summary>
        public static void CheckXmlUnicodeFormat(ref string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return;
            int start = xml.IndexOf('<');
            if (start > 0)
                xml = xml.Substring(start);
        }

        public static T RandomElement<T>(this IList<T> list)
        {
            lock (_Random)
            {
                return list[_Random.Next(list.Count)];
            }
        }
    }
}
