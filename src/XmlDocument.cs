/*
 * Wraps a System.Xml.XmlDocument that is loaded lazily from XmlPath and, when a key is set, stored
 * DES-encrypted. Every read goes through CreateXmlDocument(true), which loads the file once and
 * caches it in xml. Setting XmlPath or calling ReLoad drops the cache so the next read loads
 * again. GetNode and GetAttributeValue add missing elements and attributes in memory. Those
 * changes reach disk only when Save calls CreateXmlDocument(false), which encrypts when a key is
 * present. The lock covers loading and saving only, not node edits.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Ax.Tools;

namespace Ax
{
    public class XmlDocument
    {
        /// <summary>
        /// Null means plain XML on disk. A non-null key makes loading decrypt and saving encrypt
        /// with DES.
        /// </summary>
        private string encryptKey;
        private System.Xml.XmlDocument? xml;
        private string xmlPath = string.Empty;
        /// <summary>
        /// Guards only CreateXmlDocument; reads and edits on xml happen outside the lock.
        /// </summary>
        private readonly object syncRoot = new object();

        public XmlDocument()
        {
        }

        /// <summary>
        /// The key changes only when oldKey equals the current key, so the first call must pass
        /// null as oldKey. Nothing is reloaded, so a cached document is later saved under the new
        /// key.
        /// </summary>
        public void SetEncrypt(string oldKey, string key)
        {
            if (encryptKey != oldKey)
                return;
            encryptKey = key;
        }

        public string XmlPath
        {
            get
            {
                return xmlPath;
            }
            set
            {
                // Dropping the cache makes the next read load from the new path, and any unsaved
                // edits are lost.
                xml = null;
                xmlPath = value;
            }
        }

        public void ReLoad()
        {
            xml = null;
        }

        /// <summary>
        /// Parses a string into the cached document and replaces its content; null gives a bare
        /// root element. XmlPath is left as it is, so Save writes this content to the current path.
        /// Setting XmlResolver to null stops external DTDs and entities from being resolved. A
        /// parse error returns false.
        /// </summary>
        public bool LoadXml(string? xml)
        {
            if (xml == null)
                xml = "<root />";
            if (this.xml == null)
                this.xml = new System.Xml.XmlDocument { XmlResolver = null };
            try
            {
                this.xml.LoadXml(xml);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first node matching xPath. If there is none, CreateNode builds the missing
        /// elements. Returns null when the file cannot be loaded or the path cannot be built.
        /// </summary>
        public XmlNode? GetNode(string xPath)
        {
            if (!CreateXmlDocument(true))
                return null;
            XmlNode? xmlNode = xml!.SelectSingleNode(xPath)!;
            if (xmlNode == null)
                xmlNode = CreateNode(xPath);
            return xmlNode;
        }

        public bool ContainsNode(string xPath)
        {
            if (!CreateXmlDocument(true))
                return false;
            return xml!.SelectSingleNode(xPath) != null;
        }

        /// <summary>
        /// A null node, attribute collection or attribute throws, and the catch turns that into
        /// false. An attribute that exists returns true even when its value is empty.
        /// </summary>
        public bool ContainsAttrib(XmlNode node, string name)
        {
            try
            {
                string? attribText = node!.Attributes![name]!.Value!;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Splits at the last slash, so "/root/a/b" gives the name "b" and the parent "/root/a". A
        /// missing parent is built first by recursion, so elements are added from the top down. A
        /// path with no slash returns null.
        /// </summary>
        private XmlNode? CreateNode(string xPath)
        {
            int slash = xPath.LastIndexOf('/');
            if (slash < 0)
                return null;
            string name = xPath.Substring(slash + 1);
            xPath = xPath.Substring(0, slash);
            XmlNode? xmlNode = xml!.SelectSingleNode(xPath)!;
            if (xmlNode == null)
                xmlNode = CreateNode(xPath);
            return xmlNode == null ? null : AddNode(xmlNode, name);
        }

        /// <summary>
        /// Always appends a new element in no namespace, even if a child with the same name already
        /// exists.
        /// </summary>
        public XmlNode? AddNode(XmlNode parentNode, string name)
        {
            if (!CreateXmlDocument(true))
                return null;
            XmlNode xmlNode = xml!.CreateNode(XmlNodeType.Element, name, null);
            parentNode.AppendChild(xmlNode);
            return xmlNode;
        }

        /// <summary>
        /// Returns the existing attribute when there is one, so repeated calls don't create
        /// duplicates.
        /// </summary>
        public XmlAttribute? AddAttribute(XmlNode xmlNode, string name)
        {
            if (!CreateXmlDocument(true))
                return null;
            XmlAttribute? xmlAttribute = xmlNode.Attributes![name];
            if (xmlAttribute == null)
            {
                xmlAttribute = xml!.CreateAttribute(name);
                xmlNode.Attributes.Append(xmlAttribute);
            }
            return xmlAttribute;
        }

        /// <summary>
        /// A null node returns null rather than the default. A missing attribute makes the lookup
        /// throw, and the catch then adds it with the default value, which changes the in-memory
        /// document. For example, a missing "port" with default "80" becomes port="80" and "80" is
        /// returned.
        /// </summary>
        public string? GetAttributeValue(XmlNode? xmlNode, string attribute, string defauleValue)
        {
            if (xmlNode == null)
                return null;
            try
            {
                return xmlNode!.Attributes![attribute]!.Value;
            }
            catch
            {
                AddAttribute(xmlNode, attribute)!.Value = defauleValue;
                return defauleValue;
            }
        }

        /// <summary>
        /// Writes the cached document back to XmlPath. Returns false if no document is loaded or
        /// the write fails.
        /// </summary>
        public bool Save()
        {
            return CreateXmlDocument(false);
        }

        /// <summary>
        /// With isRead true, it loads the document at most once and reports whether one is
        /// available; with false, it writes the document back.
        /// </summary>
        private bool CreateXmlDocument(bool isRead)
        {
            lock (syncRoot)
            {
                if (isRead)
                {
                    if (xml != null)
                        return true;
                    // A missing file counts as failure, not as an empty document; LoadXml can
                    // create the document in memory instead.
                    if (!File.Exists(XmlPath))
                        return false;
                    Stream? stream;
                    if (encryptKey == null)
                    {
                        stream = File.OpenRead(XmlPath);
                    }
                    else
                    {
                        // The whole file is read and decrypted into memory before parsing starts.
                        var buffer = Encryption.DESDecrypt(File.ReadAllBytes(XmlPath), encryptKey);
                        stream = new MemoryStream(buffer);
                    }
                    xml = new System.Xml.XmlDocument { XmlResolver = null };
                    bool loadSuccess = true;
                    try
                    {
                        xml.Load(stream!);
                    }
                    catch
                    {
                        // A parse failure clears the cache, so the next read tries the file again.
                        xml = null;
                        loadSuccess = false;
                    }
                    stream!.Close();
                    stream.Dispose();
                    return loadSuccess;
                }
                if (xml == null)
                    return false;
                if (encryptKey != null)
                {
                    // Serializes to memory first so the complete encrypted bytes exist before the
                    // file is written. A null result from DESEncrypt returns false without
                    // touching the file.
                    MemoryStream memoryStream = new();
                    xml.Save(memoryStream);
                    byte[]? encryptData = Encryption.DESEncrypt(memoryStream.ToArray(), encryptKey);
                    if (encryptData == null)
                        return false;
                    try
                    {
                        File.WriteAllBytes(XmlPath, encryptData);
                    }
                    catch
                    {
                        return false;
                    }
                    memoryStream.Dispose();
                }
                else
                {
                    try
                    {
                        // Without a key, the document is written straight to XmlPath, replacing
                        // the existing file.
                        xml.Save(XmlPath);
                    }
                    catch
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
