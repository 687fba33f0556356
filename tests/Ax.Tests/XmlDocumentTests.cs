/*
 * These tests cover Ax.XmlDocument, which loads the file at XmlPath when first used. It creates
 * missing nodes along a slash path, stores default attribute values, and saves plainly or
 * encrypted with a key. Each test works on its own temporary file.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace Ax.Tests
{
    public class XmlDocumentTests
    {
        /// <summary>
        /// GetTempFileName creates an empty file, which is then overwritten with the given XML.
        /// </summary>
        private static string NewFile(string xml)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, xml);
            return path;
        }

        [Fact]
        public void CreateNodesAttributesSaveAndReload()
        {
            string path = NewFile("<root />");
            var doc = new Ax.XmlDocument { XmlPath = path };
            // ContainsNode only checks, while GetNode creates /root/a and /root/a/b.
            Assert.False(doc.ContainsNode("/root/a/b"));
            XmlNode node = doc.GetNode("/root/a/b");
            Assert.Equal("b", node.Name);
            // A missing attribute takes the default "5" and is added, so ContainsAttrib then
            // reports it.
            Assert.Equal("5", doc.GetAttributeValue(node, "size", "5"));
            Assert.True(doc.ContainsAttrib(node, "size"));
            Assert.False(doc.ContainsAttrib(node, "other"));
            Assert.True(doc.Save());

            var again = new Ax.XmlDocument { XmlPath = path };
            Assert.True(again.ContainsNode("/root/a/b"));
            // After reloading, the stored "5" is returned, not the default "7".
            Assert.Equal("5", again.GetAttributeValue(again.GetNode("/root/a/b"), "size", "7"));
        }

        [Fact]
        public void MissingFileCannotBeRead()
        {
            // A random name in the temp folder has no file, so GetNode gives null and Save gives
            // false.
            var doc = new Ax.XmlDocument { XmlPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) };
            Assert.Null(doc.GetNode("/root/a"));
            Assert.False(doc.Save());
        }

        [Fact]
        public void EncryptedSaveReloadAndWrongKey()
        {
            string path = NewFile("<root><x v='1' /></root>");
            var doc = new Ax.XmlDocument { XmlPath = path };
            Assert.True(doc.ContainsNode("/root/x"));
            // A null old key is accepted on a plain document, and "secret" becomes the key.
            doc.SetEncrypt(null, "secret");
            Assert.True(doc.Save());
            // The saved text no longer contains the element name.
            Assert.DoesNotContain("root", File.ReadAllText(path));

            var plain = new Ax.XmlDocument { XmlPath = path };
            // Without a key the encrypted file cannot be read.
            Assert.False(plain.ContainsNode("/root/x"));

            var right = new Ax.XmlDocument { XmlPath = path };
            right.SetEncrypt(null, "secret");
            Assert.Equal("1", right.GetAttributeValue(right.GetNode("/root/x"), "v", "0"));

            var wrong = new Ax.XmlDocument { XmlPath = path };
            wrong.SetEncrypt(null, "other");
            // The wrong key reads nothing.
            Assert.False(wrong.ContainsNode("/root/x"));
            // 旧密钥不符时不更换密钥
            wrong.SetEncrypt("bad", "secret");
            Assert.False(wrong.ContainsNode("/root/x"));

            // 写入失败时不报告成功
            var lost = new Ax.XmlDocument { XmlPath = Path.Combine(path + ".none", "x.xml") };
            lost.SetEncrypt(null, "secret");
            // The file lies under a directory that does not exist. LoadXml fills the document from
            // a string, but Save must still return false.
            Assert.True(lost.LoadXml("<root />"));
            Assert.False(lost.Save());
        }
    }
}
