using System.Xml;
using System.Xml.Linq;

namespace IL.Common
{
    /// <summary>
    /// Reads incoming XML messages, and builds and reads the HIS web service's request and reply.
    /// A reply is &lt;root&gt; with returnCode ("1" is success), returnMsg and
    /// returnContents/returnContent rows.
    /// </summary>
    public class OperateXmlUtil
    {
        private const string SuccessCode = "1";

        /// <summary>The attribute's value on the first node that the XPath selects, or null.</summary>
        public string XpathRead(string xml, string xpath, string attribute)
        {
            XmlNode node = Load(xml).SelectSingleNode(xpath);
            XmlAttribute value = node == null ? null : node.Attributes[attribute];
            return value == null ? null : value.Value;
        }

        public XmlNodeList XpathRead(string xml, string xpath)
        {
            return Load(xml).SelectNodes(xpath);
        }

        public string GetMsgHead(string method, string cert)
        {
            return new XElement("root",
                new XElement("serverName", method),
                new XElement("format", "xml"),
                new XElement("certificate", cert ?? string.Empty)).ToString(SaveOptions.DisableFormatting);
        }

        public string GetMsgBody(string key)
        {
            return new XElement("root", new XElement("key", key ?? string.Empty)).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Fills code and message from the reply; true when the code says success.</summary>
        public bool isSuccess(string reply, ref string code, ref string message)
        {
            XmlDocument doc = Load(reply);
            code = InnerText(doc.SelectSingleNode("/root/returnCode"));
            message = InnerText(doc.SelectSingleNode("/root/returnMsg"));
            return code == SuccessCode;
        }

        public XmlNode GetContentRootNode(string reply)
        {
            return Load(reply).DocumentElement;
        }

        private static string InnerText(XmlNode node)
        {
            return node == null ? string.Empty : node.InnerText;
        }

        private static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }
    }
}
