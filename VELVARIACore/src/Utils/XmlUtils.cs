/*
 * Loads and queries XML through restricted reader settings. Every byte-array, stream, text-reader,
 * file-name and string overload builds an XmlReader through CreateReader, whose settings ignore
 * DTDs and use a resolver that throws on any external reference. Each then fills an XmlDocument
 * through Load(doc, XmlReader). That last overload uses the reader it is given as is, so a
 * caller-built reader keeps its own settings. GetXmlNodeVal reads the first child's value of the
 * node an XPath selects and returns null on no match or error.
 */
using System;
using System.IO;
using System.Xml;

namespace VELVARIA.Core.Utils
{
    public static class XmlUtils
    {
        /// <summary>
        /// Получить значение конкретного тэга
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="NodeName">Путь к тэгу до обьявления namespace в xpath: "//*[@*[local-name()='Id']='{0}']";
        /// Обьявленный в xml может быть таким: "//ns:sometag[@Id='{0}']"</param>
        /// <returns></returns>
        public static string GetXmlNodeVal(XmlDocument xml, string NodeName)
        {
            try
            {
                // FirstChild's Value is the text for an element holding text, but null when the
                // first child is an element. XPath errors, such as a namespace prefix used without
                // a namespace manager, are swallowed and give null.
                return xml.SelectSingleNode(NodeName)?.FirstChild?.Value;
            }
            catch (Exception) { }

            return null;
        }
        /// <summary>
        /// Вернуть значение указанного элемента
        /// </summary>
        /// <param name="node"></param>
        /// <param name="NodeName">Путь к тэгу до обьявления namespace в xpath: "//*[@*[local-name()='Id']='{0}']";
        /// Обьявленный в xml может быть таким: "//ns:sometag[@Id='{0}']"</param>
        /// <returns></returns>
        public static string GetXmlNodeVal(XmlNode node, string NodeName)
        {
            try
            {
                return node.SelectSingleNode(NodeName)?.FirstChild?.Value;
            }
            catch (Exception) { }

            return null;
        }

        public static XmlTextReader CreateXmlTextReader(Stream stream)
        {
            // Unlike the CreateReader path, this builds an XmlTextReader with normalization turned
            // off; it shares the same throwing resolver.
            return new XmlTextReader(stream)
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = _XmlExternalResolver,
                Normalization = false
            };
        }

        private static XmlReaderSettings GetReaderSettings()
        {
            return GetReaderSettings(null);
        }

        private static XmlReaderSettings GetReaderSettings(XmlReaderSettings settings)
        {
            // Caller settings are cloned so the object passed in is left untouched. DTD handling
            // and the resolver are then overwritten, whatever the caller set.
            XmlReaderSettings tmp = settings == null ? new XmlReaderSettings() : settings.Clone();
            tmp.DtdProcessing = DtdProcessing.Ignore;
            tmp.XmlResolver = _XmlExternalResolver;
            return tmp;
        }

        public static XmlReader CreateReader(Stream stream)
        {
            return CreateReader(stream, GetReaderSettings());
        }

        public static XmlReader CreateReader(Stream stream, XmlReaderSettings settings)
        {
            return XmlReader.Create(stream, GetReaderSettings(settings));
        }

        public static XmlReader CreateReader(TextReader reader)
        {
            return CreateReader(reader, GetReaderSettings());
        }

        public static XmlReader CreateReader(TextReader reader, XmlReaderSettings settings)
        {
            return XmlReader.Create(reader, GetReaderSettings(settings));
        }


        public static XmlDocument Load(byte[] xml)
        {
            return Load(new XmlDocument(), xml);
        }

        public static XmlDocument Load(XmlDocument doc, byte[] xml)
        {
            // The memory stream and the reader are both disposed once the document is filled.
            using (MemoryStream memStream = new MemoryStream(xml))
            using (XmlReader reader = CreateReader(memStream))
                Load(doc, reader);
            return doc;
        }

        public static XmlDocument Load(Stream inStream)
        {
            return Load(new XmlDocument(), inStream);
        }

        public static XmlDocument Load(XmlDocument doc, Stream inStream)
        {
            // Only the reader is disposed here; with default settings XmlReader.Create leaves the
            // caller's stream open, so the caller still owns it.
            using (XmlReader reader = CreateReader(inStream))
                Load(doc, reader);
            return doc;
        }


        public static XmlDocument Load(XmlReader reader)
        {
            return Load(new XmlDocument(), reader);
        }

        public static XmlDocument Load(XmlDocument doc, XmlReader reader)
        {
            doc.Load(reader);
            return doc;
        }


        public static XmlDocument Load(TextReader txtReader)
        {
            return Load(new XmlDocument(), txtReader);
        }

        public static XmlDocument Load(XmlDocument doc, TextReader txtReader)
        {
            using (XmlReader reader = CreateReader(txtReader))
                Load(doc, reader);
            return doc;
        }


        public static XmlDocument Load(string filename)
        {
            return Load(new XmlDocument(), filename);
        }

        public static XmlDocument Load(XmlDocument doc, string filename)
        {
            // The file is opened read-only with FileMode.Open, so a missing file throws instead of
            // being created.
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                Load(doc, fs);
            return doc;
        }


        public static XmlDocument LoadXml(string xml)
        {
            return LoadXml(new XmlDocument(), xml);
        }

        public static XmlDocument LoadXml(XmlDocument doc, string xml)
        {
            // The text is read through a reader built with the hardened settings above.
            using (StringReader strReader = new StringReader(xml))
                Load(doc, strReader);
            return doc;
        }

        /// <summary>
        /// One resolver instance is shared by every reader the class creates; it holds no state.
        /// </summary>
        private static XmlExternalResolver _XmlExternalResolver = new XmlExternalResolver();

        private class XmlExternalResolver : XmlResolver
        {
            public override System.Net.ICredentials Credentials
            {
                // Credentials are discarded because the resolver never fetches anything.
                set { }
            }

            public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
            {
                // Both members throw, so any entity or URI the parser tries to resolve fails the
                // load with an exception instead of being read.
                throw new Exception("External references not allowed");
            }

            public override Uri ResolveUri(Uri baseUri, string relativeUri)
            {
                throw new Exception("External references not allowed");
            }
        }
    }
}
